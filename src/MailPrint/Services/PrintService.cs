/*
 * Turns a print job into one SumatraPDF command line. It resolves the printer profile, lets the
 * job's overrides replace the profile's printer, tray and copies, and builds the settings string.
 * It then waits for the process to exit and throws on a nonzero exit code. It also lists the
 * installed printers with their paper sources.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using Microsoft.Extensions.Options;

namespace MailPrint.Services;

public class PrintService
{
    private readonly MailPrintOptions _options;
    private readonly ILogger<PrintService> _logger;

    public PrintService(IOptions<MailPrintOptions> options, ILogger<PrintService> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    // ── Profile ──────────────────────────────────────────────────────────────

    /// <summary>Das Profil mit diesem Namen; ohne Namen (oder bei unbekanntem Namen) das erste Profil.</summary>
    public PrinterProfile? GetProfile(string? name) =>
        _options.PrinterProfiles.FirstOrDefault(p => !string.IsNullOrEmpty(name) && p.Name == name)
        ?? _options.PrinterProfiles.FirstOrDefault();

    // ── Drucken über SumatraPDF ──────────────────────────────────────────────

    public void PrintPdf(PrintJob job)
    {
        // Profile names match case-sensitively, so "office" does not find "Office" and falls back
        // to the first profile. With no profiles at all, the lines below use the default printer,
        // 1 copy and simplex.
        var profile     = GetProfile(job.ProfileName);
        var printer     = string.IsNullOrEmpty(job.PrinterOverride) ? profile?.PrinterName : job.PrinterOverride;
        var paperSource = string.IsNullOrEmpty(job.PaperSourceOverride) ? profile?.PaperSource : job.PaperSourceOverride;
        // Copies come from the override, then the profile, then 1; an override of 0 is passed on
        // as it is.
        var settings    = BuildPrintSettings(paperSource, job.CopiesOverride ?? profile?.Copies ?? 1, profile?.Duplex);

        var psi = new ProcessStartInfo(_options.SumatraPath) { UseShellExecute = false, CreateNoWindow = true };
        // Each ArgumentList entry is quoted as one argument, so printer names with spaces need no
        // escaping.
        if (string.IsNullOrEmpty(printer))
            psi.ArgumentList.Add("-print-to-default");
        else
        {
            psi.ArgumentList.Add("-print-to");
            psi.ArgumentList.Add(printer);
        }
        psi.ArgumentList.Add("-print-settings");
        psi.ArgumentList.Add(settings);
        psi.ArgumentList.Add("-silent");
        psi.ArgumentList.Add(job.FilePath);

        _logger.LogInformation("Drucke '{Subject}' von {From} auf {Printer} ({Settings})",
            job.MailSubject, job.MailFrom, string.IsNullOrEmpty(printer) ? "Standarddrucker" : printer, settings);

        // Blocks the calling thread until SumatraPDF exits. Callers catch the exception thrown
        // below to skip deleting the file or flagging the message.
        using var proc = Process.Start(psi)!;
        proc.WaitForExit();
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"SumatraPDF meldet Fehler (Code {proc.ExitCode}) für '{job.MailSubject}'.");
    }

    private static string BuildPrintSettings(string? paperSource, int copies, string? duplex)
    {
        var settings = new List<string>();
        // Example: tray "Tray 2", 2 copies and duplex "long" give "bin=Tray 2,2x,duplexlong".
        // Without a tray and with duplex null, the result is "1x,simplex".
        if (!string.IsNullOrEmpty(paperSource)) settings.Add($"bin={paperSource}");
        settings.Add($"{copies}x");
        settings.Add(duplex switch
        {
            "long"  => "duplexlong",
            "short" => "duplexshort",
            _       => "simplex"
        });
        return string.Join(",", settings);
    }

    // ── Installierte Drucker ─────────────────────────────────────────────────

    // Unter Linux über CUPS (System.Drawing.EnableUnixSupport in Program.cs).
#pragma warning disable CA1416
    public List<PrinterInfo> GetPrinterInfos()
    {
        var printers = new List<PrinterInfo>();
        foreach (string name in PrinterSettings.InstalledPrinters)
        {
            var ps = new PrinterSettings { PrinterName = name };
            // Settings created for each printer name expose that printer's paper sources, whose
            // names are returned as the driver reports them.
            printers.Add(new PrinterInfo(name, ps.PaperSources.Cast<PaperSource>().Select(s => s.SourceName).ToList()));
        }
        return printers;
    }
#pragma warning restore CA1416
}

public record PrinterInfo(string Name, List<string> PaperSources);
