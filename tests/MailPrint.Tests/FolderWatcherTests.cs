/*
 * Checks the folder watcher end to end with the real PrintService and the copied SumatraPDF. A PDF
 * dropped into a subfolder of the watched folder must be printed with the watcher's own profile
 * and then deleted. A text file next to it must be left in place.
 */
using MailPrint.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace MailPrint.Tests;

public class FolderWatcherTests : IDisposable
{
    private readonly Sumatra _sumatra = new();

    [Fact]
    public async Task PdfInASubfolder_IsPrintedWithTheWatchersProfileAndDeleted_OtherFilesStay()
    {
        var watched = Path.Combine(_sumatra.Dir, "scans");
        var sub     = Directory.CreateDirectory(Path.Combine(watched, "abteilung")).FullName;
        var options = _sumatra.Options();
        options.FolderWatchers = [new() { Name = "Scans", Path = watched, IncludeSubfolders = true, DeleteAfterPrint = true, PrinterProfileName = "Lager" }];
        var wrapped = Microsoft.Extensions.Options.Options.Create(options);
        using var service = new FolderWatcherService(new PrintService(wrapped, NullLogger<PrintService>.Instance), wrapped,
                                                     NullLogger<FolderWatcherService>.Instance);
        await service.StartAsync(CancellationToken.None);
        await Task.Delay(1000);   // ExecuteAsync richtet die Überwachung im Hintergrund ein

        // The text file is written first; the single job below shows it produced none.
        File.WriteAllText(Path.Combine(sub, "notiz.txt"), "Hallo");
        File.WriteAllBytes(Path.Combine(sub, "scan.pdf"), Sumatra.Pdf);
        var job = Assert.Single(await _sumatra.WaitForJobsAsync(1));
        // Deletion follows the print, so the test waits up to five seconds for scan.pdf to vanish
        // before stopping the service.
        for (int i = 0; i < 50 && File.Exists(Path.Combine(sub, "scan.pdf")); i++) await Task.Delay(100);
        await service.StopAsync(CancellationToken.None);

        // Lager is both the profile name and its printer in Sumatra.Options, so this shows the
        // watcher's profile was used instead of the first one, Buero.
        Assert.Equal(["-print-to", "Lager"], job[..2]);
        Assert.False(File.Exists(Path.Combine(sub, "scan.pdf")));
        Assert.True(File.Exists(Path.Combine(sub, "notiz.txt")));
        Assert.Single(_sumatra.Jobs());
    }

    public void Dispose() => _sumatra.Dispose();
}
