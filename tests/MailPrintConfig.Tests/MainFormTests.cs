/*
 * Checks that the configuration form writes back exactly the MailPrint settings it loaded. The
 * test writes a full appsettings.json next to the test binaries and opens MainForm. It clicks the
 * Speichern button, found by searching the control tree, and compares the saved MailPrint section
 * with the original. The file is deleted afterwards even when an assertion fails.
 */
using Newtonsoft.Json.Linq;

namespace MailPrintConfig.Tests;

public class MainFormTests
{
    // ── Laden und Speichern, wie ein Benutzer es tut ──────────────────────────

    [Fact]
    public void Save_WritesBackTheSettingsTheToolLoaded()
    {
        // The test relies on the form reading and writing appsettings.json in the application base
        // folder.
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // Every section holds values and list entries that differ from one another, so any field
        // the form drops or changes shows up as a difference.
        var original = JObject.Parse("""
        {
          "MailPrint": {
            "PollIntervalSeconds": 30,
            "SubjectFilter": "Druck",
            "DeleteAfterPrint": false,
            "MarkAsRead": true,
            "SumatraPath": "/opt/sumatra/SumatraPDF.exe",
            "TempDirectory": "/tmp/mailprint-test",
            "AllowedExtensions": [ ".pdf" ],
            "AllowedSenders": [ "chef@example.test", "buero@example.test" ],
            "BlockedSenders": [ "spam@example.test" ],
            "PrinterProfiles": [
              { "Name": "Buero", "PrinterName": "Office", "PaperSource": "Tray 2", "Copies": 2, "Duplex": "long",
                "AllowedSenders": [ "a@example.test", "b@example.test" ], "BlockedSenders": [ "c@example.test" ] },
              { "Name": "Lager", "PrinterName": "", "PaperSource": "", "Copies": 1, "Duplex": "none",
                "AllowedSenders": [], "BlockedSenders": [] }
            ],
            "Accounts": [
              { "Name": "Rechnungen", "Protocol": "IMAP", "Host": "imap.example.test", "Port": 993, "UseSsl": true,
                "Username": "rechnung", "Password": "geheim", "Folder": "INBOX", "PrinterProfileName": "Buero" },
              { "Name": "Lieferscheine", "Protocol": "POP3", "Host": "pop.example.test", "Port": 110, "UseSsl": false,
                "Username": "lager", "Password": "pw", "Folder": "INBOX", "PrinterProfileName": "Lager" }
            ],
            "FolderWatchers": [
              { "Name": "Scans", "Path": "/srv/scans", "IncludeSubfolders": true, "DeleteAfterPrint": false, "PrinterProfileName": "Lager" }
            ],
            "WebApi": { "Port": 5200, "BindAllInterfaces": true, "ApiKey": "abc123" }
          }
        }
        """);
        File.WriteAllText(path, original.ToString());
        try
        {
            using (var form = new MainForm())
            {
                // Show raises the form's Load event before the click, so the loaded settings are
                // in the controls when saving.
                form.Show();
                FindButton(form, "Speichern")!.PerformClick();
                form.Close();
            }

            var saved = JObject.Parse(File.ReadAllText(path));
            // DeepEquals compares structure and values; on failure the saved section becomes the
            // assertion message.
            Assert.True(JToken.DeepEquals(original["MailPrint"], saved["MailPrint"]), saved["MailPrint"]!.ToString());
            // The original had no Serilog section, so this shows saving adds one.
            Assert.NotNull(saved["Serilog"]);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Depth-first search through nested containers; returns the first button whose text matches
    /// exactly, or null.
    /// </summary>
    private static Button? FindButton(Control parent, string text)
    {
        foreach (Control c in parent.Controls)
        {
            if (c is Button b && b.Text == text) return b;
            if (FindButton(c, text) is { } found) return found;
        }
        return null;
    }
}
