/*
 * Runs MailPollingService against the shared dovecot fixture and checks what was printed and what
 * became of the mails. Each test seeds its own user's inbox, builds options from Sumatra.Options
 * and polls through PollAllAsync. It then reads the recorded jobs and inspects the mailbox over a
 * fresh IMAP login. The cases cover account profiles, marking as read, deleting after print,
 * subject and sender filters, POP3 not printing twice, and how profile sender lists replace the
 * global ones.
 */
using MailKit;
using MailKit.Search;
using MailPrint.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace MailPrint.Tests;

public class MailPollingTests(Dovecot dovecot) : IClassFixture<Dovecot>, IDisposable
{
    private readonly Sumatra _sumatra = new();

    /// <summary>
    /// Both services get the same options object, so PrintService sees the same profiles and
    /// Sumatra path as the poller.
    /// </summary>
    private MailPollingService Service(MailPrintOptions options)
    {
        var wrapped = Microsoft.Extensions.Options.Options.Create(options);
        return new MailPollingService(new PrintService(wrapped, NullLogger<PrintService>.Instance), wrapped,
                                      NullLogger<MailPollingService>.Instance);
    }

    // ── IMAP ─────────────────────────────────────────────────────────────────

    [Fact]
    public async Task Imap_PrintsWithTheAccountsProfile_ThenMarksRead_EvenAfterAFailingAccount()
    {
        await dovecot.DeliverAsync("imap", "kunde@example.test", "Rechnung 4711");
        var options = _sumatra.Options();
        // Turned off so the mail stays in the inbox and its seen flag can be checked.
        options.DeleteAfterPrint = false;
        // The first account has a wrong password and cannot log in; a job with profile Lager shows
        // the poll still goes on to the second account.
        var broken = dovecot.Account("imap");
        broken.Password = "falsch";
        options.Accounts = [broken, dovecot.Account("imap", profile: "Lager")];

        await Service(options).PollAllAsync(CancellationToken.None);

        var job = Assert.Single(_sumatra.Jobs());
        // Lager has 1 copy, duplex none and no paper source, which gives "1x,simplex" with no bin
        // part.
        Assert.Equal(["-print-to", "Lager", "-print-settings", "1x,simplex"], job[..4]);
        using var imap = await dovecot.ConnectAsync("imap");
        await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
        // One mail left with none unseen means it was marked read, not deleted.
        Assert.Equal(1, imap.Inbox.Count);
        Assert.Empty(await imap.Inbox.SearchAsync(SearchQuery.NotSeen));
    }

    [Fact]
    public async Task Imap_DeleteAfterPrint_RemovesTheMails_AlsoOneWithAnAttachmentThatFailsToPrint()
    {
        // Three attachments in all: two jobs means only the two real PDFs printed, and the empty
        // inbox afterwards shows the mail with the failing attachment was deleted as well.
        await dovecot.DeliverAsync("imapdel", "kunde@example.test", "Rechnung 1", brokenAttachment: true);
        await dovecot.DeliverAsync("imapdel", "kunde@example.test", "Rechnung 2");
        var options = _sumatra.Options();
        options.Accounts = [dovecot.Account("imapdel")];

        await Service(options).PollAllAsync(CancellationToken.None);

        Assert.Equal(2, _sumatra.Jobs().Count);
        using var imap = await dovecot.ConnectAsync("imapdel");
        await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
        Assert.Equal(0, imap.Inbox.Count);
    }

    [Fact]
    public async Task Imap_SkipsBlockedSendersAndSubjectsMissingTheFilter()
    {
        // The sender differs in case from the blocked entry, "Hallo" lacks the filter word, and
        // "Ihre RECHNUNG 2" passes only if subject matching ignores case.
        await dovecot.DeliverAsync("filter", "Spam@Example.test", "Rechnung 1");
        await dovecot.DeliverAsync("filter", "kunde@example.test", "Hallo");
        await dovecot.DeliverAsync("filter", "kunde@example.test", "Ihre RECHNUNG 2");
        var options = _sumatra.Options();
        options.SubjectFilter  = "Rechnung";
        options.BlockedSenders = ["spam@example.test"];
        options.Accounts       = [dovecot.Account("filter")];

        await Service(options).PollAllAsync(CancellationToken.None);

        Assert.Single(_sumatra.Jobs());
        using var imap = await dovecot.ConnectAsync("filter");
        await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
        // The blocked and the filtered mail stay unseen; only the printed one was marked read.
        Assert.Equal(2, (await imap.Inbox.SearchAsync(SearchQuery.NotSeen)).Count);
    }

    // ── POP3 ─────────────────────────────────────────────────────────────────

    [Fact]
    public async Task Pop3_PrintsAMailOnce_AndNotAgainOnTheNextPoll()
    {
        // Deletion is off, so the mail is still on the server at the second poll; one job over
        // both polls shows it is not printed again.
        await dovecot.DeliverAsync("pop3", "kunde@example.test", "Lieferschein");
        var options = _sumatra.Options();
        options.DeleteAfterPrint = false;
        options.Accounts = [dovecot.Account("pop3", protocol: "POP3")];
        var service = Service(options);

        await service.PollAllAsync(CancellationToken.None);
        await service.PollAllAsync(CancellationToken.None);

        var job = Assert.Single(_sumatra.Jobs());
        // The POP3 account names no profile, so the first profile, Buero, with printer Office
        // applies.
        Assert.Equal(["-print-to", "Office"], job[..2]);
    }

    // ── Absender-Listen ──────────────────────────────────────────────────────

    [Fact]
    public void SenderLists_OfAProfileReplaceTheGlobalOnes_EachOnlyWhereItHasOne()
    {
        // Traced rows: with no profile, the global allow list admits chef in any case and refuses
        // others. lager's own allow list replaces the global one, so chef is refused there. A
        // profile with only a block list still has the global allow list applied, and its own
        // block refuses chef. With empty global lists, spam passes because only chef is blocked.
        var options = new MailPrintOptions { AllowedSenders = ["chef@example.test"], BlockedSenders = ["spam@example.test"] };
        var ownWhitelist = new PrinterProfile { AllowedSenders = ["lager@example.test"] };
        var ownBlacklist = new PrinterProfile { BlockedSenders = ["chef@example.test"] };

        Assert.True(MailPollingService.IsSenderAllowed("CHEF@example.test", null, options));
        Assert.False(MailPollingService.IsSenderAllowed("fremd@example.test", null, options));
        Assert.True(MailPollingService.IsSenderAllowed("lager@example.test", ownWhitelist, options));
        Assert.False(MailPollingService.IsSenderAllowed("chef@example.test", ownWhitelist, options));
        Assert.False(MailPollingService.IsSenderAllowed("chef@example.test", ownBlacklist, options));
        Assert.True(MailPollingService.IsSenderAllowed("spam@example.test", ownBlacklist, new MailPrintOptions()));
    }

    public void Dispose() => _sumatra.Dispose();
}
