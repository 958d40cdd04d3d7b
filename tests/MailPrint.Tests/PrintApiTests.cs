/*
 * Tests the HTTP print API in-process through WebApplicationFactory, configured like the real host
 * but pointed at the test's copied SumatraPDF. Service turns Sumatra.Options into configuration
 * keys, and Upload builds the multipart body. Each test checks status codes and the argument lists
 * recorded for each print. The cases cover upload with per-request printer, tray and copies,
 * rejected file types and URLs, URL printing that refuses loopback, the printers and health
 * endpoints, the API key header, and how a profile turns into Sumatra arguments.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MailPrint.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging.Abstractions;

namespace MailPrint.Tests;

public class PrintApiTests : IDisposable
{
    private readonly Sumatra _sumatra = new();
    /// <summary>
    /// Each factory made by Service hosts its own server and is kept here so Dispose can shut it
    /// down.
    /// </summary>
    private readonly List<IDisposable> _services = [];

    // Der Dienst, wie Program.cs ihn baut, mit den Einstellungen der Tests.
    private HttpClient Service(string apiKey = "")
    {
        var options  = _sumatra.Options();
        // Settings go in as flat configuration keys, with list items addressed by index, e.g.
        // MailPrint:PrinterProfiles:1:PrinterName for the second profile's printer.
        var settings = new Dictionary<string, string?>
        {
            ["MailPrint:SumatraPath"]          = options.SumatraPath,
            ["MailPrint:TempDirectory"]        = options.TempDirectory,
            ["MailPrint:AllowedExtensions:0"]  = ".pdf",
            ["MailPrint:WebApi:ApiKey"]        = apiKey,
        };
        // Copies is converted with ToString because configuration values are strings.
        for (int i = 0; i < options.PrinterProfiles.Count; i++)
        {
            var p = options.PrinterProfiles[i];
            settings[$"MailPrint:PrinterProfiles:{i}:Name"]        = p.Name;
            settings[$"MailPrint:PrinterProfiles:{i}:PrinterName"] = p.PrinterName;
            settings[$"MailPrint:PrinterProfiles:{i}:PaperSource"] = p.PaperSource;
            settings[$"MailPrint:PrinterProfiles:{i}:Copies"]      = p.Copies.ToString();
            settings[$"MailPrint:PrinterProfiles:{i}:Duplex"]      = p.Duplex;
        }
        // Boots the service's own Program and adds each key as a host setting.
        var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            foreach (var (key, value) in settings) b.UseSetting(key, value);
        });
        _services.Add(factory);
        return factory.CreateClient();
    }

    private static MultipartFormDataContent Upload(byte[] content, string fileName, params (string Name, string Value)[] fields)
    {
        // The file part is named "file"; every extra field becomes a string part with the given
        // name, such as printer, paperSource or copies.
        var form = new MultipartFormDataContent { { new ByteArrayContent(content), "file", fileName } };
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        return form;
    }

    // ── Hochladen ────────────────────────────────────────────────────────────

    [Fact]
    public async Task Upload_PrintsWithTheJobsPrinterTrayAndCopies()
    {
        var response = await Service().PostAsync("/api/print/upload",
            Upload(Sumatra.Pdf, "rechnung.pdf", ("printer", "Lager"), ("paperSource", "Tray 3"), ("copies", "3")));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var job = Assert.Single(_sumatra.Jobs());
        // Printer, tray and copies come from the request, while duplexlong still comes from the
        // first profile, Buero, because the request sets no duplex.
        Assert.Equal(["-print-to", "Lager", "-print-settings", "bin=Tray 3,3x,duplexlong", "-silent"], job[..5]);
    }

    [Fact]
    public async Task Rejects_WrongTypeAndInvalidUrl_AndReportsAFailedPrint()
    {
        var client = Service();

        // Rejected by its .txt extension, since only .pdf is allowed.
        var txt = await client.PostAsync("/api/print/upload", Upload("Hallo"u8.ToArray(), "notiz.txt"));
        Assert.Equal(HttpStatusCode.BadRequest, txt.StatusCode);

        // A string without a scheme and a file URL are both refused with 400.
        var url = await client.PostAsJsonAsync("/api/print/url", new { url = "kein-link" });
        Assert.Equal(HttpStatusCode.BadRequest, url.StatusCode);
        var file = await client.PostAsJsonAsync("/api/print/url", new { url = "file:///etc/hostname" });
        Assert.Equal(HttpStatusCode.BadRequest, file.StatusCode);

        // Right extension but wrong content: printing fails, the API answers 500, and no job is
        // recorded for any request in this test.
        var broken = await client.PostAsync("/api/print/upload", Upload("kein PDF"u8.ToArray(), "kaputt.pdf"));
        Assert.Equal(HttpStatusCode.InternalServerError, broken.StatusCode);
        Assert.Empty(_sumatra.Jobs());
    }

    // ── Per URL ──────────────────────────────────────────────────────────────

    // Eine Adresse aus einem Dokumentationsnetz, nicht intern; .ci/run legt sie auf lo (siehe README).
    private const string PublicAddress = "198.51.100.80";

    [Fact]
    public async Task Url_PrintsThePdfServedThereWithTheFirstProfile_ButFetchesNothingFromLocalhost()
    {
        // One listener answers on both loopback and PublicAddress.
        using var server = new HttpListener();
        // Next's upper bound is exclusive, so the port lies in 20000–39999.
        int port = Random.Shared.Next(20000, 40000);
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Prefixes.Add($"http://{PublicAddress}:{port}/");
        server.Start();
        // The task serves exactly one request and then ends. If the loopback call reached the
        // listener, the public fetch would go unanswered.
        _ = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            await ctx.Response.OutputStream.WriteAsync(Sumatra.Pdf);
            ctx.Response.Close();
        });
        var client = Service();

        var local = await client.PostAsJsonAsync("/api/print/url", new { url = $"http://127.0.0.1:{port}/lieferschein.pdf" });
        // Only the absence of OK is checked, not which code the refusal uses.
        Assert.NotEqual(HttpStatusCode.OK, local.StatusCode);
        Assert.Empty(_sumatra.Jobs());

        var response = await client.PostAsJsonAsync("/api/print/url", new { url = $"http://{PublicAddress}:{port}/lieferschein.pdf" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var job = Assert.Single(_sumatra.Jobs());
        // No profile is named, so the first profile, Buero, applies in full: Office, Tray 1, 2
        // copies, long-edge duplex.
        Assert.Equal(["-print-to", "Office", "-print-settings", "bin=Tray 1,2x,duplexlong", "-silent"], job[..5]);
        // Exactly one .pdf is in the spool folder, and it matches the served bytes.
        Assert.Equal(Sumatra.Pdf, File.ReadAllBytes(Directory.GetFiles(Path.Combine(_sumatra.Dir, "spool"), "*.pdf").Single()));
    }

    // ── Drucker, Health, API-Key ─────────────────────────────────────────────

    [Fact]
    public async Task Printers_AnswersTheProfilesAndTheFirstProfilesPrinterAsDefault()
    {
        var json = await Service().GetFromJsonAsync<JsonElement>("/api/print/printers");

        // defaultPrinter is the first profile's printer; for installed only the JSON type is
        // checked.
        Assert.Equal("Office", json.GetProperty("defaultPrinter").GetString());
        Assert.Equal(["Buero", "Lager"], json.GetProperty("profiles").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        Assert.Equal(JsonValueKind.Array, json.GetProperty("installed").ValueKind);
    }

    [Fact]
    public async Task ApiKey_ShutsOutRequestsWithoutIt_AndHealthAnswersWithIt()
    {
        // With a key set, both a missing header and a wrong value give 401.
        var client = Service(apiKey: "geheim");

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/print/health")).StatusCode);
        client.DefaultRequestHeaders.Add("X-Api-Key", "falsch");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/print/health")).StatusCode);
        // Removed first because Add would append a second X-Api-Key value instead of replacing it.
        client.DefaultRequestHeaders.Remove("X-Api-Key");
        client.DefaultRequestHeaders.Add("X-Api-Key", "geheim");
        var health = await client.GetFromJsonAsync<JsonElement>("/api/print/health");
        Assert.Equal("ok", health.GetProperty("status").GetString());
    }

    // ── Druckeinstellungen aus dem Profil ────────────────────────────────────

    [Theory]
    [InlineData("Office", "Tray 2", 2, "long",  "-print-to|Office", "bin=Tray 2,2x,duplexlong")]
    [InlineData("Office", "Tray 2", 1, "short", "-print-to|Office", "bin=Tray 2,1x,duplexshort")]
    [InlineData("",       "",       3, "none",  "-print-to-default", "3x,simplex")]
    public void PrintPdf_TurnsTheProfileIntoSumatraArguments(string printer, string paperSource, int copies, string duplex,
                                                            string printTo, string settings)
    {
        var options = _sumatra.Options();
        options.PrinterProfiles = [new() { Name = "P", PrinterName = printer, PaperSource = paperSource, Copies = copies, Duplex = duplex }];
        var pdf = Path.Combine(_sumatra.Dir, "auftrag.pdf");
        File.WriteAllBytes(pdf, Sumatra.Pdf);

        new PrintService(Microsoft.Extensions.Options.Options.Create(options), NullLogger<PrintService>.Instance)
            .PrintPdf(new PrintJob { FilePath = pdf, ProfileName = "P" });

        // The whole argument list is compared, ending with the PDF path right after -silent.
        Assert.Equal([.. printTo.Split('|'), "-print-settings", settings, "-silent", pdf], Assert.Single(_sumatra.Jobs()));
    }

    public void Dispose()
    {
        // The hosts are disposed before the folder holding their Sumatra path and temp directory
        // is deleted.
        _services.ForEach(s => s.Dispose());
        _sumatra.Dispose();
    }
}
