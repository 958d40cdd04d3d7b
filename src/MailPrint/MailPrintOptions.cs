/*
 * Holds the settings bound from the "MailPrint" configuration section, with a default for every
 * property so missing keys fall back to it. Mail accounts and folder watchers each name a printer
 * profile, and the print service resolves that name to the profile whose printer, tray, copies,
 * duplex and sender lists apply.
 */
namespace MailPrint;

// ── Einstellungen (Abschnitt "MailPrint" der appsettings.json, geschrieben von MailPrintConfig) ──

public class MailPrintOptions
{
    public int PollIntervalSeconds { get; set; } = 60;
    public string SubjectFilter { get; set; } = "";
    public bool DeleteAfterPrint { get; set; } = true;
    public bool MarkAsRead { get; set; } = true;
    public string SumatraPath { get; set; } = "";
    public string TempDirectory { get; set; } = "";
    /// <summary>
    /// Checked against Path.GetExtension(...).ToLowerInvariant() with a case-sensitive Contains, so
    /// an entry matches only when written in lowercase with the leading dot, such as ".pdf". If the
    /// list is empty, nothing is printed.
    /// </summary>
    public List<string> AllowedExtensions { get; set; } = [];
    public List<string> AllowedSenders { get; set; } = [];
    public List<string> BlockedSenders { get; set; } = [];
    public List<PrinterProfile> PrinterProfiles { get; set; } = [];
    public List<MailAccount> Accounts { get; set; } = [];
    public List<FolderWatcher> FolderWatchers { get; set; } = [];
    public WebApiOptions WebApi { get; set; } = new();
}

public class PrinterProfile
{
    public string Name { get; set; } = "";
    public string PrinterName { get; set; } = "";
    public string PaperSource { get; set; } = "";
    public int Copies { get; set; } = 1;
    /// <summary>
    /// Only the exact strings "long" and "short" select duplex; any other value, including "Long",
    /// prints simplex.
    /// </summary>
    public string Duplex { get; set; } = "none";   // none | long | short
    public List<string> AllowedSenders { get; set; } = [];
    public List<string> BlockedSenders { get; set; } = [];
}

public class MailAccount
{
    public string Name { get; set; } = "";
    public string Protocol { get; set; } = "IMAP";   // IMAP | POP3
    public string Host { get; set; } = "";
    public int Port { get; set; } = 993;
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Folder { get; set; } = "INBOX";
    public string PrinterProfileName { get; set; } = "";
}

public class FolderWatcher
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool IncludeSubfolders { get; set; }
    public bool DeleteAfterPrint { get; set; } = true;
    public string PrinterProfileName { get; set; } = "";
}

public class WebApiOptions
{
    public int Port { get; set; } = 5100;
    public bool BindAllInterfaces { get; set; }
    public string ApiKey { get; set; } = "";
}
