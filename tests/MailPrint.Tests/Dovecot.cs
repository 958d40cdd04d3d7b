/*
 * Starts a private dovecot instance for the mail tests and tears it down again, with its own
 * config, user file and mail store in a fresh temp directory. The constructor picks two free
 * loopback ports and writes the files. It then launches dovecot in the foreground and blocks until
 * the POP3 port accepts connections. Account builds the MailAccount that the services under test
 * use, while DeliverAsync and ConnectAsync log in over plain IMAP to seed and inspect a user's
 * inbox. One instance is shared by a whole test class, so tests keep apart by using different
 * users.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

[assembly: SupportedOSPlatform("linux")]   // dovecot und Unix-Dateirechte

namespace MailPrint.Tests;

/// <summary>Debians dovecot mit eigener kleiner Konfiguration: IMAP und POP3 auf 127.0.0.1, Passwort "secret" für jeden Benutzer.</summary>
public sealed class Dovecot : IDisposable
{
    /// <summary>
    /// Each name gets a passwd-file line with the same plain password, and only these names can log
    /// in, so DeliverAsync, ConnectAsync and Account work only for them.
    /// </summary>
    public static readonly string[] Users = ["imap", "imapdel", "filter", "pop3"];

    /// <summary>
    /// Both ports are picked once per instance and written into dovecot.conf, so Account and
    /// ConnectAsync must take them from these properties.
    /// </summary>
    public int ImapPort { get; } = FreePort();
    public int Pop3Port { get; } = FreePort();
    private readonly string _dir = Directory.CreateTempSubdirectory("dovecot-").FullName;
    private readonly Process _process;

    public Dovecot()
    {
        // rwxr-xr-x on the temp root lets dovecot's processes enter it, since mail runs as uid
        // 65534 per the userdb below.
        File.SetUnixFileMode(_dir, (UnixFileMode)0b111_101_101);
        // The mail folder is writable by everyone so uid 65534 can create each user's maildir
        // under it.
        File.SetUnixFileMode(Directory.CreateDirectory(Path.Combine(_dir, "mail")).FullName, (UnixFileMode)0b111_111_111);
        // In the interpolated string the doubled braces give a literal {PLAIN} tag, matching
        // scheme=PLAIN in the passdb.
        File.WriteAllLines(Path.Combine(_dir, "users"), Users.Select(u => $"{u}@example.test:{{PLAIN}}secret"));
        // In the $$ raw string single braces are the config's own block syntax and double braces
        // interpolate. With ssl off and plaintext auth allowed, clients can use
        // SecureSocketOptions.None. Port 0 on the imaps and pop3s listeners keeps them from
        // listening.
        File.WriteAllText(Path.Combine(_dir, "dovecot.conf"), $$"""
            protocols = imap pop3
            listen = 127.0.0.1
            base_dir = {{_dir}}/run
            state_dir = {{_dir}}/state
            log_path = {{_dir}}/dovecot.log
            ssl = no
            disable_plaintext_auth = no
            auth_mechanisms = plain login
            mail_location = maildir:{{_dir}}/mail/%u
            first_valid_uid = 1
            passdb {
              driver = passwd-file
              args = scheme=PLAIN {{_dir}}/users
            }
            userdb {
              driver = static
              args = uid=65534 gid=65534 home={{_dir}}/mail/%u
            }
            service imap-login {
              inet_listener imap {
                port = {{ImapPort}}
              }
              inet_listener imaps {
                port = 0
              }
            }
            service pop3-login {
              inet_listener pop3 {
                port = {{Pop3Port}}
              }
              inet_listener pop3s {
                port = 0
              }
            }
            """);
        // -F keeps dovecot in the foreground, so _process is the server itself and Dispose can
        // kill it.
        _process = Process.Start("dovecot", ["-F", "-c", Path.Combine(_dir, "dovecot.conf")]);
        // Tries up to 100 times at 100 ms intervals, about ten seconds in all; only the POP3 port
        // is probed, the IMAP one is not checked separately.
        for (int i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", Pop3Port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        // On timeout the dovecot log goes into the exception message.
        throw new InvalidOperationException("dovecot startet nicht: " + File.ReadAllText(Path.Combine(_dir, "dovecot.log")));
    }

    /// <summary>
    /// Port follows the protocol string: "IMAP" gives ImapPort, any other value gives Pop3Port.
    /// </summary>
    public MailAccount Account(string user, string protocol = "IMAP", string profile = "") => new()
    {
        Name = user, Protocol = protocol, Host = "127.0.0.1", Port = protocol == "IMAP" ? ImapPort : Pop3Port, UseSsl = false,
        Username = $"{user}@example.test", Password = "secret", PrinterProfileName = profile,
    };

    /// <summary>Legt eine Mail mit PDF-Anhang in den Posteingang des Benutzers, auf Wunsch dahinter einen, der kein PDF ist.</summary>
    public async Task DeliverAsync(string user, string from, string subject, bool brokenAttachment = false)
    {
        // Each mail carries the minimal test PDF; the optional second attachment has a .pdf name
        // but non-PDF content.
        var body = new BodyBuilder { TextBody = "Anbei." };
        body.Attachments.Add("rechnung.pdf", Sumatra.Pdf);
        if (brokenAttachment) body.Attachments.Add("kaputt.pdf", "kein PDF"u8.ToArray());
        var message = new MimeMessage { Subject = subject, Body = body.ToMessageBody() };
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse($"{user}@example.test"));

        // The mail is appended over IMAP rather than sent, so it lands straight in the inbox, with
        // no flags and therefore unseen.
        using var imap = await ConnectAsync(user);
        await imap.Inbox.AppendAsync(new AppendRequest(message));
    }

    /// <summary>
    /// The caller owns the returned client and must dispose it; it is connected and authenticated,
    /// but no folder is open yet.
    /// </summary>
    public async Task<ImapClient> ConnectAsync(string user)
    {
        var imap = new ImapClient();
        await imap.ConnectAsync("127.0.0.1", ImapPort, SecureSocketOptions.None);
        await imap.AuthenticateAsync($"{user}@example.test", "secret");
        return imap;
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port; the listener closes on return, so the port
    /// is only known to be free at that moment.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Kills dovecot with its children and waits for it to exit before deleting _dir.
    /// </summary>
    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        Directory.Delete(_dir, true);
    }
}
