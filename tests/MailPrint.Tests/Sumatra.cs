/*
 * Gives each test its own temp folder holding a copy of SumatraPDF.exe from stubs, plus options
 * pointing at it. It also reads back the print jobs recorded in the spool folder under that temp
 * folder. Each test class instance creates one, and Dispose deletes the whole folder.
 */
namespace MailPrint.Tests;

/// <summary>Eine eigene Kopie des SumatraPDF-Stand-ins aus stubs/, mit eigenem Spool-Ordner und Temp-Verzeichnis.</summary>
public sealed class Sumatra : IDisposable
{
    /// <summary>
    /// The smallest PDF the tests use: a header, one comment line and the end marker.
    /// </summary>
    public static readonly byte[] Pdf = "%PDF-1.4\n% MailPrint-Test\n%%EOF\n"u8.ToArray();

    public string Dir { get; } = Directory.CreateTempSubdirectory("mailprint-").FullName;
    public string ExePath => Path.Combine(Dir, "SumatraPDF.exe");

    /// <summary>
    /// Walks up from the test binaries' folder until MailPrint.slnx appears; at the file system
    /// root GetDirectoryName yields null and the recursion throws.
    /// </summary>
    public static string Repo { get; } = FindRepo(AppContext.BaseDirectory);

    private static string FindRepo(string dir) =>
        File.Exists(Path.Combine(dir, "MailPrint.slnx")) ? dir : FindRepo(Path.GetDirectoryName(dir)!);

    public Sumatra() => File.Copy(Path.Combine(Repo, "stubs", "SumatraPDF.exe"), ExePath);

    /// <summary>Die Einstellungen der Tests: Profil "Buero" (das erste) und "Lager".</summary>
    public MailPrintOptions Options() => new()
    {
        SumatraPath       = ExePath,
        TempDirectory     = Path.Combine(Dir, "temp"),
        AllowedExtensions = [".pdf"],
        PrinterProfiles   =
        [
            new() { Name = "Buero", PrinterName = "Office", PaperSource = "Tray 1", Copies = 2, Duplex = "long" },
            new() { Name = "Lager", PrinterName = "Lager",  Copies = 1, Duplex = "none" },
        ],
    };

    /// <summary>Die Argumente jedes Druckauftrags, den SumatraPDF bekam, ältester zuerst.</summary>
    public List<string[]> Jobs()
    {
        var spool = Path.Combine(Dir, "spool");
        // A missing spool folder means no jobs yet; otherwise file names are sorted ordinally and
        // each file is read as one argument per line.
        return Directory.Exists(spool)
            ? Directory.GetFiles(spool, "*.args").Order().Select(File.ReadAllLines).ToList()
            : [];
    }

    public async Task<List<string[]>> WaitForJobsAsync(int count)
    {
        // Waits up to ten seconds in 100 ms steps and then returns whatever is there, so callers
        // still have to assert the count.
        for (int i = 0; i < 100 && Jobs().Count < count; i++) await Task.Delay(100);
        return Jobs();
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
