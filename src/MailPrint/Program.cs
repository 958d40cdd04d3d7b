/*
 * Sets up a host that can run as a Windows service and binds the MailPrint options. It starts the
 * mail polling and folder watching background services, which share one PrintService. API
 * controllers are served on a Kestrel port that comes from configuration. An API-key check handles
 * requests under /api before they reach the controllers.
 */
using MailPrint;
using MailPrint.Services;
using Microsoft.Extensions.Options;
using Serilog;

// Set first so the switch is already in place when PrintService enumerates printers.
AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);   // Druckerliste unter Linux über CUPS (libgdiplus)

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args            = args,
    ContentRootPath = AppContext.BaseDirectory   // appsettings.json liegt neben MailPrint.exe
});

builder.Host.UseWindowsService(o => o.ServiceName = "MailPrint");
builder.Host.UseSerilog((ctx, log) => log.ReadFrom.Configuration(ctx.Configuration).WriteTo.Console());

// ── Einstellungen ────────────────────────────────────────────────────────────

builder.Services.Configure<MailPrintOptions>(builder.Configuration.GetSection("MailPrint"));
builder.Services.PostConfigure<MailPrintOptions>(o =>
{
    // Runs after binding, so every IOptions consumer sees this fallback under the system temp
    // directory when the setting is empty or whitespace.
    if (string.IsNullOrWhiteSpace(o.TempDirectory))
        o.TempDirectory = Path.Combine(Path.GetTempPath(), "MailPrint");
});

// ── Web API: localhost oder alle Interfaces ──────────────────────────────────

builder.WebHost.ConfigureKestrel((ctx, kestrel) =>
{
    var webApi = ctx.Configuration.GetSection("MailPrint:WebApi").Get<WebApiOptions>() ?? new();
    if (webApi.BindAllInterfaces) kestrel.ListenAnyIP(webApi.Port);
    else                          kestrel.ListenLocalhost(webApi.Port);
});

// ── Dienste ──────────────────────────────────────────────────────────────────

builder.Services.AddSingleton<PrintService>();
builder.Services.AddHostedService<MailPollingService>();
builder.Services.AddHostedService<FolderWatcherService>();
builder.Services.AddControllers();
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();

var app = builder.Build();

// ── API-Key: Header X-Api-Key, leer = kein Schutz ────────────────────────────

app.Use(async (ctx, next) =>
{
    var apiKey = ctx.RequestServices.GetRequiredService<IOptions<MailPrintOptions>>().Value.WebApi.ApiKey;
    // Only paths under /api are checked, so Swagger stays reachable. A missing header compares
    // unequal and gets a 401 with no body.
    if (!string.IsNullOrEmpty(apiKey) && ctx.Request.Path.StartsWithSegments("/api")
        && ctx.Request.Headers["X-Api-Key"] != apiKey)
    {
        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.UseSwagger();
app.UseSwaggerUI();
app.MapControllers();
app.Run();
