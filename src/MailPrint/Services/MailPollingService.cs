/*
 * Polls every configured mailbox in a loop, over IMAP or POP3 per account. For messages that pass
 * the subject and sender filters, each allowed attachment is decoded to a temp file, printed
 * through PrintService and deleted again. A message counts as handled only if at least one
 * attachment printed, and only then is it flagged or deleted on the server.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Search;
using Microsoft.Extensions.Options;
using MimeKit;

namespace MailPrint.Services;

/// <summary>Ruft alle PollIntervalSeconds jedes Postfach ab und druckt die erlaubten Anhänge.</summary>
public class MailPollingService : BackgroundService
{
    private readonly PrintService _printService;
    private readonly MailPrintOptions _options;
    private readonly ILogger<MailPollingService> _logger;
    /// <summary>
    /// Keyed by the MailAccount instance, which stays the same across polls because the options are
    /// read once in the constructor. Kept only in memory, so after a restart every message still on
    /// the server is examined again.
    /// </summary>
    private readonly Dictionary<MailAccount, HashSet<string>> _pop3Done = [];   // POP3-UIDs, die dieser Lauf schon bearbeitet hat

    public MailPollingService(PrintService printService,
                              IOptions<MailPrintOptions> options,
                              ILogger<MailPollingService> logger)
    {
        _printService = printService;
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await PollAllAsync(stoppingToken);
            // The wait starts after a poll finishes, so with the default 60 s a cycle takes the
            // poll's duration plus 60 s. At shutdown, cancellation ends the delay with an
            // exception.
            await Task.Delay(TimeSpan.FromSeconds(_options.PollIntervalSeconds), stoppingToken);
        }
    }

    public async Task PollAllAsync(CancellationToken ct)
    {
        foreach (var account in _options.Accounts)
        {
            // Accounts are polled one after another. An error in one is logged and the loop moves
            // on to the next, unless shutdown was requested.
            try
            {
                if (account.Protocol.Equals("POP3", StringComparison.OrdinalIgnoreCase))
                    await PollPop3Async(account, ct);
                else
                    await PollImapAsync(account, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogError(ex, "Postfach '{Account}' ({Host}): Abruf fehlgeschlagen", account.Name, account.Host);
            }
        }
    }

    // ── IMAP: ungelesene Mails ───────────────────────────────────────────────

    private async Task PollImapAsync(MailAccount account, CancellationToken ct)
    {
        using var client = new ImapClient();
        await client.ConnectAsync(account.Host, account.Port, account.UseSsl, ct);
        await client.AuthenticateAsync(account.Username, account.Password, ct);
        var folder = await client.GetFolderAsync(string.IsNullOrEmpty(account.Folder) ? "INBOX" : account.Folder, ct);
        await folder.OpenAsync(FolderAccess.ReadWrite, ct);

        // Only unseen messages are fetched. A printed message leaves this result set only if
        // MarkAsRead or DeleteAfterPrint flags it; otherwise it prints again on the next poll.
        // Skipped messages are checked again on every poll.
        foreach (var uid in await folder.SearchAsync(SearchQuery.NotSeen, ct))
        {
            if (!await PrintMessageAsync(account, await folder.GetMessageAsync(uid, ct), ct)) continue;
            if (_options.MarkAsRead)       await folder.AddFlagsAsync(uid, MessageFlags.Seen, true, ct);
            if (_options.DeleteAfterPrint) await folder.AddFlagsAsync(uid, MessageFlags.Deleted, true, ct);
        }
        if (_options.DeleteAfterPrint) await folder.ExpungeAsync(ct);
        await client.DisconnectAsync(true, ct);
    }

    // ── POP3: Mails, die dieser Lauf noch nicht bearbeitet hat (nach UID) ────

    private async Task PollPop3Async(MailAccount account, CancellationToken ct)
    {
        using var client = new Pop3Client();
        await client.ConnectAsync(account.Host, account.Port, account.UseSsl, ct);
        await client.AuthenticateAsync(account.Username, account.Password, ct);
        if (!_pop3Done.TryGetValue(account, out var done)) _pop3Done[account] = done = [];

        var uids = await client.GetMessageUidsAsync(ct);
        for (int i = 0; i < uids.Count; i++)
        {
            if (done.Contains(uids[i])) continue;
            bool printed = await PrintMessageAsync(account, await client.GetMessageAsync(i, ct), ct);
            // Recorded even when nothing printed, so filtered messages are not downloaded again in
            // this run. MarkAsRead has no effect for POP3.
            done.Add(uids[i]);
            if (printed && _options.DeleteAfterPrint) await client.DeleteMessageAsync(i, ct);
        }
        // POP3 applies the deletions marked above only when the session ends with QUIT, which
        // disconnecting with true sends.
        await client.DisconnectAsync(true, ct);
    }

    // ── Filter und Druck ─────────────────────────────────────────────────────

    /// <summary>Druckt die erlaubten Anhänge einer Mail; true, wenn mindestens einer gedruckt wurde.</summary>
    private async Task<bool> PrintMessageAsync(MailAccount account, MimeMessage message, CancellationToken ct)
    {
        string from    = message.From.Mailboxes.FirstOrDefault()?.Address ?? "";
        string subject = message.Subject ?? "";
        // Resolved the same way PrintService resolves it, so the sender lists checked here belong
        // to the profile that prints.
        var    profile = _printService.GetProfile(account.PrinterProfileName);

        if (!string.IsNullOrEmpty(_options.SubjectFilter)
            && !subject.Contains(_options.SubjectFilter, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Übersprungen (Betreff-Filter): '{Subject}' von {From}", subject, from);
            return false;
        }
        if (!IsSenderAllowed(from, profile, _options))
        {
            _logger.LogInformation("Übersprungen (Absender-Filter): '{Subject}' von {From}", subject, from);
            return false;
        }

        bool printed = false;
        Directory.CreateDirectory(_options.TempDirectory);
        foreach (var part in message.Attachments.OfType<MimePart>())
        {
            var ext = Path.GetExtension(part.FileName ?? "").ToLowerInvariant();
            if (part.Content is null || !_options.AllowedExtensions.Contains(ext)) continue;

            var tempPath = Path.Combine(_options.TempDirectory, $"{Guid.NewGuid()}{ext}");
            try
            {
                // The stream is closed before printing, so the complete decoded file is on disk
                // when SumatraPDF opens it.
                await using (var stream = File.Create(tempPath))
                    await part.Content.DecodeToAsync(stream, ct);
                _printService.PrintPdf(new PrintJob
                {
                    FilePath    = tempPath,
                    MailSubject = subject,
                    MailFrom    = from,
                    ProfileName = account.PrinterProfileName,
                });
                printed = true;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogError(ex, "Postfach '{Account}': Druckfehler bei '{File}' in '{Subject}' von {From}",
                                 account.Name, part.FileName, subject, from);
            }
            finally { File.Delete(tempPath); }
        }
        // True if any attachment printed, even when others failed, so the whole message is then
        // flagged or deleted.
        return printed;
    }

    /// <summary>
    /// Eigene Listen eines Profils ersetzen die globalen, jede nur, wo das Profil eine hat.
    /// Leere Whitelist = alle Absender; Blacklist gewinnt immer. Groß-/Kleinschreibung zählt nicht.
    /// </summary>
    public static bool IsSenderAllowed(string from, PrinterProfile? profile, MailPrintOptions options)
    {
        var allowed = profile?.AllowedSenders is { Count: > 0 } ownAllowed ? ownAllowed : options.AllowedSenders;
        var blocked = profile?.BlockedSenders is { Count: > 0 } ownBlocked ? ownBlocked : options.BlockedSenders;
        if (blocked.Contains(from, StringComparer.OrdinalIgnoreCase)) return false;
        // An empty allowlist admits anyone not blocked, including the empty sender string used
        // when a message has no From mailbox.
        return allowed.Count == 0 || allowed.Contains(from, StringComparer.OrdinalIgnoreCase);
    }
}
