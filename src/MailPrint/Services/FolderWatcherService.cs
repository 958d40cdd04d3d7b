/*
 * Watches each configured folder that exists at startup and reacts to every file created in it or
 * renamed into it. If the extension is allowed, it waits until the file is fully written, prints
 * it through PrintService under the watcher's profile and optionally deletes it. Each event starts
 * its own untracked task, so several files can wait and print at the same time. The watchers stay
 * alive until the host stops, and are then disposed.
 */
using Microsoft.Extensions.Options;

namespace MailPrint.Services;

/// <summary>Überwacht die Ordner aus FolderWatchers und druckt jede neue Datei mit erlaubter Endung.</summary>
public class FolderWatcherService : BackgroundService
{
    private readonly PrintService _printService;
    private readonly MailPrintOptions _options;
    private readonly ILogger<FolderWatcherService> _logger;

    public FolderWatcherService(PrintService printService,
                                IOptions<MailPrintOptions> options,
                                ILogger<FolderWatcherService> logger)
    {
        _printService = printService;
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var watchers = new List<FileSystemWatcher>();
        foreach (var folder in _options.FolderWatchers)
        {
            // A missing folder is logged and skipped; it is not checked again later.
            if (!Directory.Exists(folder.Path))
            {
                _logger.LogError("Ordner-Überwachung '{Name}': Ordner nicht gefunden: {Path}", folder.Name, folder.Path);
                continue;
            }
            var watcher = new FileSystemWatcher(folder.Path) { IncludeSubdirectories = folder.IncludeSubfolders };
            watcher.Created += (_, e) => _ = PrintFileAsync(folder, e.FullPath, stoppingToken);
            watcher.Renamed += (_, e) => _ = PrintFileAsync(folder, e.FullPath, stoppingToken);
            watcher.EnableRaisingEvents = true;
            watchers.Add(watcher);
            _logger.LogInformation("Ordner-Überwachung '{Name}': {Path}", folder.Name, folder.Path);
        }

        // Keeps the watchers alive until shutdown cancels the delay. The finally disposes them so
        // no further events arrive.
        try { await Task.Delay(Timeout.Infinite, stoppingToken); }
        finally { watchers.ForEach(w => w.Dispose()); }
    }

    private async Task PrintFileAsync(FolderWatcher folder, string path, CancellationToken ct)
    {
        if (!_options.AllowedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant())) return;
        try
        {
            if (!await WaitUntilWrittenAsync(path, ct)) return;
            _printService.PrintPdf(new PrintJob
            {
                FilePath    = path,
                MailSubject = Path.GetFileName(path),
                MailFrom    = $"Ordner '{folder.Name}'",
                ProfileName = folder.PrinterProfileName,
            });
            // Reached only when printing returned normally, so a failed print leaves the file in
            // place.
            if (folder.DeleteAfterPrint) File.Delete(path);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogError(ex, "Ordner-Überwachung '{Name}': Druckfehler: {Path}", folder.Name, path);
        }
    }

    /// <summary>Wartet, bis die Datei sich exklusiv öffnen lässt und ihre Größe stehen bleibt; false, wenn sie verschwindet.</summary>
    private static async Task<bool> WaitUntilWrittenAsync(string path, CancellationToken ct)
    {
        long lastLength = -1;
        while (File.Exists(path))
        {
            await Task.Delay(500, ct);
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                // Needs two exclusive opens in a row, 500 ms apart, that both succeed and see the
                // same nonzero length. Example: 0 bytes, then 1200, then 1200 returns true after
                // about 1.5 s. A file that stays empty never passes and is polled for as long as
                // it exists.
                if (stream.Length > 0 && stream.Length == lastLength) return true;
                lastLength = stream.Length;
            }
            catch (IOException) { lastLength = -1; }
        }
        return false;
    }
}
