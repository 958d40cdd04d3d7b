/*
 * A Windows Forms editor for one JSON section, named by ServiceName, inside an appsettings file,
 * with buttons to run the program's executable and manage a Windows service of the same name. The
 * constructor builds seven tabs plus a bottom panel, guesses the config path and loads it once the
 * form's Load event fires. LoadConfig copies JSON values into text boxes, check boxes and three
 * grids. SaveConfig reads them back and replaces the whole section while keeping other top-level
 * keys. Profile names typed in the profile grid feed the profile dropdowns of the account and
 * folder grids through RefreshProfileDropdowns. A timer, the child process's Exited event and the
 * UI-thread-marshalling helpers keep the start/stop button and status label current.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MailPrintConfig;

/// <summary>
/// A single window that holds all editing state in its controls; nothing is kept in separate model
/// objects, so load and save read and write the controls directly.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// Layout constants for the form-style tabs: AddText puts each input at x = Pad + LabelW = 152,
    /// 240 px wide, and moves the running y down by 28 px per row.
    /// </summary>
    private const int LabelW = 140, CtrlW = 240, RowH = 28, Pad = 12;

    // General tab
    private TextBox txtInterval      = null!;
    private TextBox txtSubjectFilter = null!;
    private TextBox txtTempDir       = null!;
    private TextBox txtSumatraPath   = null!;
    private CheckBox chkDelete       = null!;
    private CheckBox chkMarkRead     = null!;

    // Web API tab
    private TextBox txtApiPort = null!;
    private TextBox txtApiKey  = null!;
    private CheckBox chkBindAll = null!;

    // Profiles/Accounts/Folders tabs
    private DataGridView gridProfiles = null!;
    private DataGridView gridAccounts = null!;
    private DataGridView gridFolders  = null!;

    // Global filter tab
    private TextBox txtGlobalAllowed = null!;
    private TextBox txtGlobalBlocked = null!;

    // Status / buttons
    private TextBox    txtConfigPath = null!;
    private Button     btnLoad       = null!;
    private Button     btnSave                    = null!;
    private Button     btnStartStop  = null!;
    private Button     btnInstall   = null!;
    private Button     btnUninstall = null!;
    private Button     btnSvcStart  = null!;
    private Button     btnSvcStop   = null!;
    private Label      lblStatus    = null!;

    /// <summary>
    /// The EXE started by ToggleExeAsync; null before the first start and after a stop, and
    /// HasExited is checked before it is treated as running.
    /// </summary>
    private Process? _proc;
    /// <summary>
    /// Polls every 1500 ms so the start/stop button also catches a process that ended without the
    /// Exited path updating it.
    /// </summary>
    private System.Windows.Forms.Timer _timer = null!;
    /// <summary>
    /// Used as the JSON section key, the PowerShell service name, the temp subfolder name and the
    /// heading of the about tab, so changing it affects all four.
    /// </summary>
    private const string ServiceName = "MailPrint";

    /// <summary>
    /// Sets window size and font, then builds controls; BuildUI must run before
    /// AutoDetectConfigPath because that method writes into txtConfigPath, which BuildUI creates.
    /// </summary>
    public MainForm()
    {
        Text = "MailPrint Konfiguration";
        Width = 1100;
        MinimumSize = new Size(900, 700);
        Font = new Font("Segoe UI", 9);
        StartPosition = FormStartPosition.CenterScreen;

        BuildUI();
        AutoDetectConfigPath();
        // Loading waits for the Load event and runs only if the detected file exists, so a fresh
        // install starts with the default values and no red "not found" status.
        Load += (_, _) => { if (File.Exists(txtConfigPath.Text)) LoadConfig(); };
        _timer = new System.Windows.Forms.Timer { Interval = 1500 };
        _timer.Tick  += (_, _) => RefreshStartStop();
        _timer.Start();
    }

    // ── Layout ────────────────────────────────────────────────────────────────

    private void BuildUI()
    {
        // Tab order matters beyond display: BuildProfilesTab must run before the accounts and
        // folders tabs, because both attach handlers to gridProfiles, which would still be null
        // otherwise.
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildProfilesTab());
        tabs.TabPages.Add(BuildAccountsTab());
        tabs.TabPages.Add(BuildFoldersTab());
        tabs.TabPages.Add(BuildFilterTab());
        tabs.TabPages.Add(BuildApiTab());
        tabs.TabPages.Add(BuildGeneralTab());
        tabs.TabPages.Add(BuildAboutTab());
        Controls.Add(tabs);

        // Bottom strip, 84 px high: file buttons and path box in a row at y 10, process and
        // service buttons at y 44, status label at y 68.
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 84 };

        // Each button's left edge is the previous one's plus its width plus 6 px, e.g. Laden at
        // 12, Speichern at 12 + 86 = 98, Pfad at 98 + 90 = 188.
        int x = Pad;
        btnLoad = Btn("Laden", x, 10, 80); x += 86;
        btnSave = Btn("Speichern", x, 10, 84); x += 90;
        var btnBrowse = Btn("Pfad…", x, 10, 60); x += 66;
        txtConfigPath = new TextBox { Left = x, Top = Pad, Width = 320, Anchor = AnchorStyles.Top | AnchorStyles.Left };

        int b2 = Pad;
        btnStartStop = Btn("▶ EXE starten", b2, 44, 120, Color.LightGreen); b2 += 126;
        btnInstall = Btn("⚙ Dienst installieren", b2, 44, 145, Color.LightBlue); b2 += 151;
        btnUninstall = Btn("✖ Dienst deinstall.", b2, 44, 140, Color.LightSalmon); b2 += 146;
        btnSvcStart = Btn("▶ Dienst starten", b2, 44, 125, Color.PaleGreen); b2 += 131;
        btnSvcStop = Btn("⏹ Dienst beenden", b2, 44, 120, Color.LightCoral);
        lblStatus = new Label { Left = Pad, Top = 68, Width = 820, Height = 16, AutoSize = false, ForeColor = Color.DarkGreen };

        btnLoad.Click += (_, _) => LoadConfig();
        btnSave.Click += (_, _) => SaveConfig();
        // The async handlers are fire-and-forget; results reach the user only through SetStatus
        // and message boxes inside those methods.
        btnStartStop.Click += (_, _) => ToggleExeAsync();
        btnBrowse.Click += (_, _) => BrowseConfig();
        // The action strings must match the case labels in ServiceActionAsync; any other string
        // reaches its default branch and throws.
        btnInstall.Click += (_, _) => ServiceActionAsync("install");
        btnUninstall.Click += (_, _) => ServiceActionAsync("uninstall");
        btnSvcStart.Click += (_, _) => ServiceActionAsync("start");
        btnSvcStop .Click += (_, _) => ServiceActionAsync("stop");

        bottom.Controls.AddRange([btnLoad, btnSave, btnBrowse, txtConfigPath,
            btnStartStop, btnInstall, btnUninstall, btnSvcStart, btnSvcStop,
            lblStatus]);
        Controls.Add(bottom);
    }

    // ── Profiles Tab ─────────────────────────────────────────────────────────

    private TabPage BuildProfilesTab()
    {
        var tab = new TabPage("Drucker-Profile");
        tab.Controls.Add(new Label
        {
            Text = "Profil = Drucker + Papierfach + optionale Absender-Filter (überschreibt globale Filter).",
            Left = Pad, Top = Pad, Width = 1060, Height = 18, ForeColor = Color.DimGray
        });

        // EditOnEnter opens combo cells on the first click, and AllowUserToDeleteRows is off, so
        // rows are removed only through the context menu from AttachContextMenu.
        gridProfiles = new DataGridView
        {
            Left = Pad, Top = 32, Width = 1060, Height = 500,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            AllowUserToAddRows    = true,
            AllowUserToDeleteRows = false,
            AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            EditMode           = DataGridViewEditMode.EditOnEnter,
            SelectionMode      = DataGridViewSelectionMode.FullRowSelect,
            ScrollBars         = ScrollBars.Both
        };

        // Column Name values are the keys that LoadConfig, SaveConfig and the event handlers use
        // to find cells; renaming one means updating every lookup by that name.
        gridProfiles.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "PName",   HeaderText = "Profil-Name",           Width = 120 });

        var dgvPrinters = new DataGridViewComboBoxColumn
        {
            Name = "Printer", HeaderText = "Drucker", FlatStyle = FlatStyle.Flat, Width = 280
        };
        // The leading empty entry lets a profile have no printer; the list is taken from the
        // printers installed when the tab is built and later only grows when a loaded config names
        // an unknown printer.
        dgvPrinters.Items.Add("");
        foreach (string p in PrinterSettings.InstalledPrinters)
            dgvPrinters.Items.Add(p);
        gridProfiles.Columns.Add(dgvPrinters);

        var dgvSource = new DataGridViewComboBoxColumn
        {
            Name = "Source", HeaderText = "Papierfach", FlatStyle = FlatStyle.Flat, Width = 150
        };
        // Starts with only the empty entry because paper trays depend on the chosen printer; each
        // row's own Source cell gets its list from GridProfiles_CellValueChanged or from
        // LoadConfig.
        dgvSource.Items.Add("");
        gridProfiles.Columns.Add(dgvSource);

        gridProfiles.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "Copies",  HeaderText = "Kopien",                Width = 55  });

        var dgvDuplex = new DataGridViewComboBoxColumn
        {
            Name = "Duplex", HeaderText = "Duplex", FlatStyle = FlatStyle.Flat, Width = 110
        };
        // These three display texts must match the switch arms of DuplexToDisplay and DuplexToJson
        // exactly, since they map the grid text to the stored value.
        dgvDuplex.Items.AddRange(["Aus", "Lange Seite", "Kurze Seite"]);
        gridProfiles.Columns.Add(dgvDuplex);

        gridProfiles.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "Allowed",  HeaderText = "E-Mail-Whitelist (Komma)", Width = 220 });
        gridProfiles.Columns.Add(new DataGridViewTextBoxColumn
            { Name = "Blocked",  HeaderText = "E-Mail-Blacklist (Komma)", Width = 220 });

        // Handling DataError and clearing ThrowException suppresses the grid's default error
        // dialog, which combo cells raise when their value is not in the item list.
        gridProfiles.DataError += (_, e) => e.ThrowException = false;
        gridProfiles.CellValueChanged += GridProfiles_CellValueChanged;
        // Commits a combo or checkbox choice at once, so CellValueChanged fires when the selection
        // changes rather than only when the user leaves the cell; without it the Source list would
        // lag behind the printer choice.
        gridProfiles.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (gridProfiles.IsCurrentCellDirty)
                gridProfiles.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };

        AttachContextMenu(gridProfiles);
        tab.Controls.Add(gridProfiles);
        return tab;
    }

    // ── Accounts Tab ─────────────────────────────────────────────────────────

    private TabPage BuildAccountsTab()
    {
        var tab = new TabPage("Postfächer");
        tab.Controls.Add(new Label
        {
            Text = "Jedes Postfach wird unabhängig abgerufen und druckt auf das zugeordnete Drucker-Profil.",
            Left = Pad, Top = Pad, Width = 1060, Height = 18, ForeColor = Color.DimGray
        });

        gridAccounts = new DataGridView
        {
            Left = Pad, Top = 32, Width = 1060, Height = 500,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            AllowUserToAddRows    = true,
            AllowUserToDeleteRows = false,
            AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            EditMode           = DataGridViewEditMode.EditOnEnter,
            SelectionMode      = DataGridViewSelectionMode.FullRowSelect,
            ScrollBars         = ScrollBars.Both
        };

        gridAccounts.Columns.Add(new DataGridViewTextBoxColumn { Name = "AName",    HeaderText = "Name",         Width = 100 });
        var dgvProtocol = new DataGridViewComboBoxColumn { Name = "Protocol", HeaderText = "Protokoll", FlatStyle = FlatStyle.Flat, Width = 70 };
        dgvProtocol.Items.AddRange(["IMAP", "POP3"]);
        gridAccounts.Columns.Add(dgvProtocol);
        gridAccounts.Columns.Add(new DataGridViewTextBoxColumn { Name = "Host",    HeaderText = "Host",         Width = 200 });
        gridAccounts.Columns.Add(new DataGridViewTextBoxColumn { Name = "Port",    HeaderText = "Port",         Width = 52  });
        gridAccounts.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Ssl",    HeaderText = "SSL",          Width = 38  });
        gridAccounts.Columns.Add(new DataGridViewTextBoxColumn { Name = "User",    HeaderText = "Benutzername", Width = 180 });
        // Password column; the stored cell value stays the plain password and is written that way
        // by SaveConfig, only its displayed text is masked.
        var passCol = new DataGridViewTextBoxColumn { Name = "Pass", HeaderText = "Passwort", Width = 180 };
        passCol.DefaultCellStyle.NullValue = null;
        passCol.DefaultCellStyle.Font      = new Font("Courier New", 9);
        gridAccounts.Columns.Add(passCol);
        gridAccounts.Columns.Add(new DataGridViewTextBoxColumn { Name = "Folder",  HeaderText = "Ordner",       Width = 80  });
        var dgvProfile = new DataGridViewComboBoxColumn { Name = "Profile", HeaderText = "Drucker-Profil", FlatStyle = FlatStyle.Flat, Width = 150 };
        dgvProfile.Items.Add("");
        gridAccounts.Columns.Add(dgvProfile);

        gridAccounts.DataError += (_, e) => e.ThrowException = false;
        gridAccounts.CellFormatting += (_, e) =>
        {
            // Replaces the displayed value with one dot per character, e.g. a 6-character password
            // shows as six dots, while the cell's Value is unchanged.
            if (e.RowIndex >= 0 && gridAccounts.Columns[e.ColumnIndex].Name == "Pass")
                if (e.Value is string s) e.Value = new string('●', s.Length);
        };

        // Any edit in the profile grid, not only in the name column, rebuilds the profile lists of
        // both dependent grids.
        gridProfiles.CellValueChanged += (_, _) => RefreshProfileDropdowns();
        AttachContextMenu(gridAccounts);
        tab.Controls.Add(gridAccounts);
        return tab;
    }

    // ── Folder Watchers Tab ───────────────────────────────────────────────────

    private TabPage BuildFoldersTab()
    {
        var tab = new TabPage("Ordner-Überwachung");
        tab.Controls.Add(new Label
        {
            Text = "PDFs in diesen Ordnern werden automatisch erkannt und gedruckt.",
            Left = Pad, Top = Pad, Width = 1060, Height = 18, ForeColor = Color.DimGray
        });

        gridFolders = new DataGridView
        {
            Left = Pad, Top = 32, Width = 1060, Height = 500,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            AllowUserToAddRows    = true,
            AllowUserToDeleteRows = false,
            AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            EditMode           = DataGridViewEditMode.EditOnEnter,
            SelectionMode      = DataGridViewSelectionMode.FullRowSelect,
            ScrollBars         = ScrollBars.Both
        };

        gridFolders.Columns.Add(new DataGridViewTextBoxColumn { Name = "FName",       HeaderText = "Name",     Width = 120 });
        gridFolders.Columns.Add(new DataGridViewTextBoxColumn { Name = "FPath",       HeaderText = "Pfad",     Width = 400 });
        // A button column whose clicks are handled in CellClick below; LoadConfig fills it with
        // the same "…" text.
        gridFolders.Columns.Add(new DataGridViewButtonColumn  { Name = "FBrowse",     HeaderText = "",         Text = "…", Width = 30 });
        // Check box columns: an untouched new row holds null here, which SaveConfig writes as
        // false.
        gridFolders.Columns.Add(new DataGridViewCheckBoxColumn { Name = "FSubfolders", HeaderText = "Unterordner", Width = 90  });
        gridFolders.Columns.Add(new DataGridViewCheckBoxColumn { Name = "FDelete",     HeaderText = "Nach Druck löschen", Width = 120  });
        var dgvFolderProfile = new DataGridViewComboBoxColumn { Name = "FProfile", HeaderText = "Drucker-Profil", FlatStyle = FlatStyle.Flat, Width = 180 };
        dgvFolderProfile.Items.Add("");
        gridFolders.Columns.Add(dgvFolderProfile);

        gridFolders.DataError += (_, e) => e.ThrowException = false;
        gridFolders.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (gridFolders.IsCurrentCellDirty)
                gridFolders.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Ignores header clicks (row -1) and clicks on any column other than the browse button.
        gridFolders.CellClick += (_, e) =>
        {
            if (e.RowIndex < 0 || gridFolders.Columns[e.ColumnIndex].Name != "FBrowse") return;
            // The row index is copied into a local before BeginInvoke, which runs BrowseFolder
            // after the current click handling has finished.
            int rowIndex = e.RowIndex;
            BeginInvoke(() => BrowseFolder(rowIndex));
        };

        // Also refresh folder profile dropdown when profiles change
        gridProfiles.CellValueChanged += (_, _) => RefreshProfileDropdowns();
        AttachContextMenu(gridFolders);
        tab.Controls.Add(gridFolders);
        return tab;
    }

    // ── Global Filter Tab ────────────────────────────────────────────────────

    private TabPage BuildFilterTab()
    {
        var tab = new TabPage("E-Mail-Filter (Global)");
        int y = Pad;

        // Unlike the per-profile columns, which are comma-separated, these boxes take one address
        // per line and are split on line breaks in SaveConfig.
        tab.Controls.Add(new Label
        {
            Text = "Globale Listen gelten für alle Profile, sofern das Profil keine eigene Liste definiert.\r\nFormat: eine E-Mail-Adresse pro Zeile. Leer = kein Filter.",
            Left = Pad, Top = y, Width = 800, Height = 34, ForeColor = Color.DimGray
        });
        y += 40;

        tab.Controls.Add(new Label { Text = "E-Mail-Whitelist (nur diese Absender drucken):", Left = Pad, Top = y, Width = 390, AutoSize = false });
        tab.Controls.Add(new Label { Text = "E-Mail-Blacklist (diese Absender blockieren):",  Left = Pad + 420, Top = y, Width = 390, AutoSize = false });
        y += 20;

        // Both boxes anchor to top and bottom, so they grow with the window's height but keep
        // their 390 px width.
        txtGlobalAllowed = new TextBox { Left = Pad, Top = y, Width = 390, Height = 400, Multiline = true, ScrollBars = ScrollBars.Vertical,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left };
        txtGlobalBlocked = new TextBox { Left = Pad + 420, Top = y, Width = 390, Height = 400, Multiline = true, ScrollBars = ScrollBars.Vertical,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left };
        tab.Controls.Add(txtGlobalAllowed);
        tab.Controls.Add(txtGlobalBlocked);
        return tab;
    }

    // ── Web API Tab ──────────────────────────────────────────────────────────

    private TabPage BuildApiTab()
    {
        var tab = new TabPage("Web API");
        int y = Pad;
        // The defaults shown here stay in place until LoadConfig overwrites them from the file.
        txtApiPort = AddText(tab, "Port",  ref y, "5100");
        chkBindAll = AddCheck(tab, "Alle Interfaces (0.0.0.0)", ref y, false);
        txtApiKey  = AddText(tab, "API-Key", ref y, "");
        // AddText has already moved y below the key row, so the generate button sits on the next
        // row, aligned with the input column.
        var btnGenKey = Btn("🔑 Generieren", Pad + LabelW, y, 130);
        // Draws 16 bytes from the cryptographic random generator and turns them into 32 lowercase
        // hex characters.
        btnGenKey.Click += (_, _) => txtApiKey.Text = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        tab.Controls.Add(btnGenKey);
        // Leaves 32 px for the generate button before the endpoint help text.
        y += 32;
        tab.Controls.Add(new Label
        {
            Text = "Header: X-Api-Key: <key>  |  Leer = kein Schutz\r\n\r\nPOST /api/print/upload  (multipart: file, printer, paperSource, copies)\r\nPOST /api/print/url     { url, printer, paperSource, copies }\r\nGET  /api/print/printers\r\nGET  /api/print/health\r\nGET  /swagger",
            Left = Pad, Top = y, Width = 700, Height = 110, ForeColor = Color.DimGray
        });
        return tab;
    }

    // ── General Tab ──────────────────────────────────────────────────────────

    private TabPage BuildGeneralTab()
    {
        var tab = new TabPage("Allgemein");
        int y = Pad;
        txtInterval      = AddText(tab, "Intervall (Sek.)", ref y, "60");
        txtSubjectFilter = AddText(tab, "Betreff-Filter",  ref y);
        chkDelete        = AddCheck(tab, "Nach Druck löschen", ref y, true);
        chkMarkRead      = AddCheck(tab, "Als gelesen markieren", ref y, true);
        txtSumatraPath   = AddText(tab, "SumatraPDF Pfad", ref y);
        // y has already been advanced past the path row by AddText, so y - RowH - 2 puts the
        // button back on that row, 4 px right of the 240 px text box.
        var btnSumatra = Btn("…", Pad + LabelW + CtrlW + 4, y - RowH - 2, RowH);
        btnSumatra.Click += (_, _) =>
        {
            using var dlg  = new OpenFileDialog { Filter = "SumatraPDF.exe|SumatraPDF.exe|Alle|*.*" };
            if (dlg.ShowDialog() == DialogResult.OK) txtSumatraPath.Text = dlg.FileName;
        };
        tab.Controls.Add(btnSumatra);
        // Default is a subfolder named after ServiceName in the user's temp directory; LoadConfig
        // replaces it with the stored value or an empty string.
        txtTempDir       = AddText(tab, "Temp-Verzeichnis", ref y,
            Path.Combine(Path.GetTempPath(), ServiceName));
        return tab;
    }

    // ── About Tab ────────────────────────────────────────────────────────────────

    private TabPage BuildAboutTab()
    {
        var tab = new TabPage("Über");
        int y = 22;
        // ToString(3) gives major.minor.build; "?" when the assembly carries no version.
        string appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
        // Each T call places one line at the current y and moves y down by RowH; the extra y
        // increments add gaps between groups.
        T(ServiceName); y += 4;
        T($"Version {appVersion}"); T("Automatischer PDF-Druck per E-Mail und REST API.");
        T("Kostenlos und quelloffen (MIT-Lizenz)."); y += 16;
        T("Quellcode & Dokumentation:");
        T("https://www.vendor.example/MailPrint", true, "https://www.vendor.example/MailPrint"); y += 16;
        T("Verwendet:");
        T("SumatraPDF – freier PDF-Viewer (GPLv3)");
        T("https://www.sumatrapdfreader.org", true, "https://www.sumatrapdfreader.org");
        y += 8;
        T("MailKit – IMAP/POP3 Bibliothek (MIT)");
        T("https://github.com/jstedfast/MailKit", true, "https://github.com/jstedfast/MailKit");
        y += 8;
        T(".NET – Microsoft (MIT)");
        T("https://dotnet.microsoft.com", true, "https://dotnet.microsoft.com");
        return tab;

        // Local function that captures tab and y, so successive calls stack lines; link lines open
        // their url when clicked.
        void T(string text, bool link = false, string url = "")
        {
            if (link)
            {
                var ll = new LinkLabel { Text = text, Left = Pad, Top = y, AutoSize = true, Font = new Font("Segoe UI", 10F) };
                // UseShellExecute hands the URL to the system's default handler instead of trying
                // to start it as an executable.
                ll.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                tab.Controls.Add(ll);
            }
            else
                tab.Controls.Add(new Label { Text = text, Left = Pad, Top = y, AutoSize = true, Font = new Font("Segoe UI", 10F) });
            y += RowH;
        }
    }

    // ── Context menu helper ──────────────────────────────────────────────────

    private static void AttachContextMenu(DataGridView grid)
    {
        // Each grid gets its own menu with a single delete entry.
        var menu       = new ContextMenuStrip();
        var deleteItem = new ToolStripMenuItem("🗑 Zeile löschen");
        deleteItem.Click += (_, _) =>
        {
            // Removes the selected rows but skips the grid's new-row placeholder, which cannot be
            // removed.
            foreach (DataGridViewRow row in grid.SelectedRows)
                if (!row.IsNewRow) grid.Rows.Remove(row);
        };
        menu.Items.Add(deleteItem);
        // A right click on a data row first selects only that row so the delete entry affects just
        // the row under the cursor; clicks outside rows, including on headers (row index -1), show
        // no menu.
        grid.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            var hit = grid.HitTest(e.X, e.Y);
            if (hit.RowIndex >= 0)
            {
                grid.ClearSelection();
                grid.Rows[hit.RowIndex].Selected = true;
                menu.Show(grid, e.Location);
            }
        };
    }

    // ── Dropdown refresh ─────────────────────────────────────────────────────

    private void GridProfiles_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        // Reacts only to changes in the Printer column; other profile columns are handled by the
        // dropdown refresh handlers.
        if (e.RowIndex < 0 || gridProfiles.Columns[e.ColumnIndex].Name != "Printer") return;
        // Reads the new printer name, treating a null cell as no printer.
        string printerName = gridProfiles.Rows[e.RowIndex].Cells["Printer"].Value?.ToString() ?? "";
        // Rebuilds the item list of this row's Source cell only, so each row can offer trays of a
        // different printer.
        var sourceCell = (DataGridViewComboBoxCell)gridProfiles.Rows[e.RowIndex].Cells["Source"];
        sourceCell.Items.Clear();
        sourceCell.Items.Add("");
        if (!string.IsNullOrEmpty(printerName))
        {
            // Setting PrinterName makes PrinterSettings report that printer's paper sources; with
            // no printer chosen the list stays at the single empty entry.
            var ps = new PrinterSettings { PrinterName = printerName };
            foreach (PaperSource src in ps.PaperSources)
                sourceCell.Items.Add(src.SourceName);
        }
    }

    /// <summary>Updates all profile dropdowns (Accounts.Profile, Folders.FProfile) with current profile names.</summary>
    private void RefreshProfileDropdowns()
    {
        // Collects the non-empty names of all real profile rows in grid order; duplicates are kept
        // as they are.
        var names = gridProfiles.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow)
            .Select(r => r.Cells["PName"].Value?.ToString() ?? "")
            .Where(n => n.Length > 0)
            .ToList();

        // Accounts grid
        var accCol = (DataGridViewComboBoxColumn)gridAccounts.Columns["Profile"];
        // The column's list is rebuilt from scratch: the empty choice first, then every current
        // profile name.
        accCol.Items.Clear();
        accCol.Items.Add("");
        foreach (string n in names) accCol.Items.Add(n);
        // Keep existing values visible (even if renamed)
        foreach (DataGridViewRow row in gridAccounts.Rows)
        {
            // The new-row placeholder has no value to keep, so it is skipped.
            if (row.IsNewRow) continue;
            string cur = row.Cells["Profile"].Value?.ToString() ?? "";
            // A value already set in a row is added back if it is no longer a profile name, so the
            // cell keeps showing it; e.g. an account on "A" after the profile was renamed to "B"
            // gets the list "", "B", "A".
            if (!string.IsNullOrEmpty(cur) && !accCol.Items.Contains(cur))
                accCol.Items.Add(cur);
        }

        // Folders grid
        var fCol = (DataGridViewComboBoxColumn)gridFolders.Columns["FProfile"];
        // Same rebuild for the folder grid's profile column, with the same rule for values no
        // longer in the profile list.
        fCol.Items.Clear();
        fCol.Items.Add("");
        foreach (string n in names) fCol.Items.Add(n);
        foreach (DataGridViewRow row in gridFolders.Rows)
        {
            if (row.IsNewRow) continue;
            string cur = row.Cells["FProfile"].Value?.ToString() ?? "";
            if (!string.IsNullOrEmpty(cur) && !fCol.Items.Contains(cur))
                fCol.Items.Add(cur);
        }
    }

    // ── Browse helpers ───────────────────────────────────────────────────────

    private void AutoDetectConfigPath()
    {
        // Checked in order: the app's own folder, a publish folder beside it, then a fixed service
        // path; the first existing file wins.
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
            Path.Combine(AppContext.BaseDirectory, "..", "publish", "appsettings.json"),
            @"C:\Services\MailPrint\appsettings.json"
        ];
        // When none exists, the path in the app folder is used, so a first save creates the file
        // there.
        txtConfigPath.Text = candidates.FirstOrDefault(File.Exists)
                          ?? Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    }

    /// <summary>
    /// Shows the folder dialog on a separate thread and writes the chosen path into the row's FPath
    /// cell.
    /// </summary>
    private void BrowseFolder(int rowIndex)
    {
        string? result     = null;
        // The current path is read before the thread starts and used as the dialog's start folder
        // only if it still exists.
        string  currentPath = gridFolders.Rows[rowIndex].Cells["FPath"].Value?.ToString() ?? "";

        var thread = new Thread(() =>
        {
            using var dlg = new FolderBrowserDialog
            {
                Description            = "Ordner wählen",
                ShowNewFolderButton    = true
            };
            if (Directory.Exists(currentPath))
                dlg.SelectedPath = currentPath;
            result = dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedPath : null;
        });

        // The folder dialog requires a single-threaded apartment, so the thread is set to STA
        // before it starts.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join blocks the UI thread until the dialog closes, so result is fully written before it
        // is read below.
        thread.Join();

        // Cancelling leaves result null and the cell unchanged.
        if (result != null)
            gridFolders.Rows[rowIndex].Cells["FPath"].Value = result;
    }

    private void BrowseConfig()
    {
        // Only replaces the path text; the user still has to press the load button to read the
        // chosen file.
        using var dlg = new OpenFileDialog { Filter = "appsettings.json|appsettings.json|JSON|*.json" };
        if (dlg.ShowDialog() == DialogResult.OK) txtConfigPath.Text = dlg.FileName;
    }

    // ── Load / Save ──────────────────────────────────────────────────────────

    private void LoadConfig()
    {
        // A missing file is reported in red and leaves all controls as they are.
        if (!File.Exists(txtConfigPath.Text)) { SetStatus($"Nicht gefunden: {txtConfigPath.Text}", Color.Red); return; }
        try
        {
            var root = JObject.Parse(File.ReadAllText(txtConfigPath.Text));
            // A file without the section yields an empty object, so every field falls back to its
            // default below.
            var cfg  = root[ServiceName] as JObject ?? new JObject();

            // General
            txtInterval.Text      = cfg["PollIntervalSeconds"]?.ToString() ?? "60";
            txtSubjectFilter.Text = cfg["SubjectFilter"]?.ToString() ?? "";
            // A value that cannot be converted to bool throws here and lands in the catch, with
            // the fields set before it already updated.
            chkDelete.Checked     = cfg["DeleteAfterPrint"]?.Value<bool>()  ?? true;
            chkMarkRead.Checked   = cfg["MarkAsRead"]?.Value<bool>()        ?? true;
            txtSumatraPath.Text   = cfg["SumatraPath"]?.ToString() ?? "";
            txtTempDir.Text       = cfg["TempDirectory"]?.ToString() ?? "";
            // Array entries are shown one per line; a missing or non-array value gives an empty
            // box.
            txtGlobalAllowed.Text = string.Join(Environment.NewLine, (cfg["AllowedSenders"] as JArray ?? []).Select(t => t.ToString()));
            txtGlobalBlocked.Text = string.Join(Environment.NewLine, (cfg["BlockedSenders"] as JArray ?? []).Select(t => t.ToString()));

            // Web API
            var webApi = cfg["WebApi"] as JObject ?? new JObject();
            txtApiPort.Text    = webApi["Port"]?.ToString() ?? "5100";
            chkBindAll.Checked = webApi["BindAllInterfaces"]?.Value<bool>() ?? false;
            txtApiKey.Text     = webApi["ApiKey"]?.ToString() ?? "";

            // Profiles
            gridProfiles.Rows.Clear();
            var printerCol = (DataGridViewComboBoxColumn)gridProfiles.Columns["Printer"];
            foreach (JToken t in cfg["PrinterProfiles"] as JArray ?? [])
            {
                string pName   = t["PrinterName"]?.ToString() ?? "";
                string pSource = t["PaperSource"]?.ToString() ?? "";
                // Sender lists are joined with ", " because SaveConfig splits these cells on
                // commas.
                string pAllow  = string.Join(", ", (t["AllowedSenders"] as JArray ?? []).Select(x => x.ToString()));
                string pBlock  = string.Join(", ", (t["BlockedSenders"] as JArray ?? []).Select(x => x.ToString()));
                // A printer named in the config but not installed is added to the column list so
                // the cell can still show it.
                if (!printerCol.Items.Contains(pName) && !string.IsNullOrEmpty(pName)) printerCol.Items.Add(pName);
                // Values go in column order (name, printer, source, copies, duplex, allowed,
                // blocked); Source is left empty here because its cell list must be filled before
                // its value is set.
                int r = gridProfiles.Rows.Add(t["Name"]?.ToString() ?? "", pName, "",
                    t["Copies"]?.ToString() ?? "1", DuplexToDisplay(t["Duplex"]?.ToString()), pAllow, pBlock);
                var srcCell = (DataGridViewComboBoxCell)gridProfiles.Rows[r].Cells["Source"];
                srcCell.Items.Clear();
                srcCell.Items.Add("");
                if (!string.IsNullOrEmpty(pName))
                {
                    var ps = new PrinterSettings { PrinterName = pName };
                    foreach (PaperSource src in ps.PaperSources)
                        srcCell.Items.Add(src.SourceName);
                }
                // A stored tray that the driver no longer reports is added so the saved choice
                // survives a load and save.
                if (!srcCell.Items.Contains(pSource) && !string.IsNullOrEmpty(pSource))
                    srcCell.Items.Add(pSource);
                srcCell.Value = pSource;
            }
            // Runs after all profiles are added so the account and folder profile lists match the
            // loaded profile names.
            RefreshProfileDropdowns();
            gridProfiles.RefreshEdit();   // Mono: der Editor der aktuellen Zelle hält sonst den Wert von vor Rows.Add

            // Accounts
            gridAccounts.Rows.Clear();
            foreach (JToken a in cfg["Accounts"] as JArray ?? [])
            {
                // Missing fields default to IMAP, port 993, SSL on and folder INBOX, the same
                // defaults SaveConfig uses for empty cells.
                string proto = a["Protocol"]?.ToString() ?? "IMAP";
                string profN = a["PrinterProfileName"]?.ToString() ?? "";
                // Protokoll-Dropdown beibehalten (nicht überschreiben mit fester Liste)
                var protoCol = (DataGridViewComboBoxColumn)gridAccounts.Columns["Protocol"];
                // A protocol other than the two listed is added to the list so the cell can still
                // display it.
                if (!protoCol.Items.Contains(proto)) protoCol.Items.Add(proto);
                var profCol  = (DataGridViewComboBoxColumn)gridAccounts.Columns["Profile"];
                if (!string.IsNullOrEmpty(profN) && !profCol.Items.Contains(profN)) profCol.Items.Add(profN);
                // Values are given in the grid's column order; moving a column in BuildAccountsTab
                // requires the same change here.
                gridAccounts.Rows.Add(
                    a["Name"]?.ToString() ?? "",
                    proto,
                    a["Host"]?.ToString() ?? "",
                    a["Port"]?.ToString() ?? "993",
                    a["UseSsl"]?.Value<bool>() ?? true,
                    a["Username"]?.ToString() ?? "",
                    a["Password"]?.ToString() ?? "",
                    a["Folder"]?.ToString() ?? "INBOX",
                    profN);
            }

            // Folder Watchers
            gridFolders.Rows.Clear();
            foreach (JToken f in cfg["FolderWatchers"] as JArray ?? [])
            {
                string   fProf = f["PrinterProfileName"]?.ToString() ?? "";
                var fProfCol = (DataGridViewComboBoxColumn)gridFolders.Columns["FProfile"];
                if (!string.IsNullOrEmpty(fProf) && !fProfCol.Items.Contains(fProf)) fProfCol.Items.Add(fProf);
                // The third value is the browse button's text for the FBrowse column; subfolders
                // default to off and delete-after-print to on.
                gridFolders.Rows.Add(
                    f["Name"]?.ToString() ?? "",
                    f["Path"]?.ToString() ?? "",
                    "…",
                    f["IncludeSubfolders"]?.Value<bool>()  ?? false,
                    f["DeleteAfterPrint"]?.Value<bool>()    ?? true,
                    fProf);
            }

            SetStatus($"Geladen: {txtConfigPath.Text}", Color.DarkGreen);
        }
        catch (Exception ex) { SetStatus($"Fehler: {ex.Message}", Color.Red); }
    }

    private void SaveConfig()
    {
        // Ends any open cell edit so text typed but not yet committed is included in the save.
        gridProfiles.EndEdit(); gridAccounts.EndEdit(); gridFolders.EndEdit();
        string path = txtConfigPath.Text;
        // An existing file is read first so other top-level sections survive; a missing file
        // starts from an empty object.
        var    root = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();

        // Profiles
        var profiles = new JArray();
        foreach (DataGridViewRow row in gridProfiles.Rows)
        {
            // The new-row placeholder is never written as an entry.
            if (row.IsNewRow) continue;
            profiles.Add(new JObject
            {
                ["Name"]           = row.Cells["PName"].Value?.ToString() ?? "",
                ["PrinterName"]    = row.Cells["Printer"].Value?.ToString() ?? "",
                ["PaperSource"]    = row.Cells["Source"].Value?.ToString() ?? "",
                ["Copies"]         = int.TryParse(row.Cells["Copies"].Value?.ToString(), out int cop) ? cop : 1,
                ["Duplex"]         = DuplexToJson(row.Cells["Duplex"].Value?.ToString()),
                ["AllowedSenders"] = ToJArray(row.Cells["Allowed"].Value?.ToString()),
                ["BlockedSenders"] = ToJArray(row.Cells["Blocked"].Value?.ToString())
            });
        }

        // Accounts
        var accounts = new JArray();
        foreach (DataGridViewRow row in gridAccounts.Rows)
        {
            if (row.IsNewRow) continue;
            accounts.Add(new JObject
            {
                ["Name"]               = row.Cells["AName"].Value?.ToString() ?? "",
                ["Protocol"]           = row.Cells["Protocol"].Value?.ToString() ?? "IMAP",
                ["Host"]               = row.Cells["Host"].Value?.ToString() ?? "",
                ["Port"]               = int.TryParse(row.Cells["Port"].Value?.ToString(), out int p) ? p : 993,
                ["UseSsl"]             = row.Cells["Ssl"].Value is bool ssl && ssl,
                ["Username"]           = row.Cells["User"].Value?.ToString() ?? "",
                ["Password"]           = row.Cells["Pass"].Value?.ToString() ?? "",
                ["Folder"]             = row.Cells["Folder"].Value?.ToString() ?? "INBOX",
                ["PrinterProfileName"] = row.Cells["Profile"].Value?.ToString() ?? ""
            });
        }

        // Folder Watchers
        var folders = new JArray();
        foreach (DataGridViewRow row in gridFolders.Rows)
        {
            if (row.IsNewRow) continue;
            folders.Add(new JObject
            {
                ["Name"]               = row.Cells["FName"].Value?.ToString() ?? "",
                ["Path"]               = row.Cells["FPath"].Value?.ToString() ?? "",
                ["IncludeSubfolders"]  = row.Cells["FSubfolders"].Value is bool sf && sf,
                ["DeleteAfterPrint"]   = row.Cells["FDelete"].Value     is bool dl && dl,
                ["PrinterProfileName"] = row.Cells["FProfile"].Value?.ToString() ?? ""
            });
        }

        // The whole section is replaced, so any key in it that this form does not edit is not
        // kept; the extension list is always written as only ".pdf".
        root[ServiceName] = new JObject
        {
            ["PollIntervalSeconds"] = int.TryParse(txtInterval.Text, out int iv) ? iv : 60,
            ["SubjectFilter"]       = txtSubjectFilter.Text,
            ["DeleteAfterPrint"]    = chkDelete.Checked,
            ["MarkAsRead"]          = chkMarkRead.Checked,
            ["SumatraPath"]         = txtSumatraPath.Text,
            ["TempDirectory"]       = txtTempDir.Text,
            ["AllowedExtensions"]   = new JArray { ".pdf" },
            ["AllowedSenders"]      = ToJArray(txtGlobalAllowed.Text, multiline: true),
            ["BlockedSenders"]      = ToJArray(txtGlobalBlocked.Text, multiline: true),
            ["PrinterProfiles"]     = profiles,
            ["Accounts"]            = accounts,
            ["FolderWatchers"]      = folders,
            ["WebApi"]              = new JObject
            {
                ["Port"]              = int.TryParse(txtApiPort.Text, out int wp) ? wp : 5100,
                ["BindAllInterfaces"] = chkBindAll.Checked,
                ["ApiKey"]            = txtApiKey.Text
            }
        };

        // Preserve Serilog section
        if (root["Serilog"] == null)
            root["Serilog"] = JObject.Parse(
                "{\"MinimumLevel\":{\"Default\":\"Information\",\"Override\":{\"Microsoft\":\"Warning\",\"Microsoft.AspNetCore\":\"Warning\"}}}");

        try
        {
            // Creates the target folder if needed, so saving to a new path works.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes the whole document indented; failures such as missing write access appear in
            // the status label.
            File.WriteAllText(path, root.ToString(Formatting.Indented));
            SetStatus($"Gespeichert: {path}", Color.DarkGreen);
        }
        catch (Exception ex) { SetStatus($"Fehler: {ex.Message}", Color.Red); }
    }

    // ── Duplex helpers ────────────────────────────────────────────────────────

    private static string DuplexToDisplay(string? json) => json switch
    {
        "long"  => "Lange Seite",
        "short" => "Kurze Seite",
        _       => "Aus"
    };

    /// <summary>
    /// Reverse of DuplexToDisplay above: "Lange Seite" becomes "long", "Kurze Seite" becomes
    /// "short", and any other text, including null, becomes "none", which DuplexToDisplay maps back
    /// to "Aus".
    /// </summary>
    private static string DuplexToJson(string? display) => display switch
    {
        "Lange Seite"  => "long",
        "Kurze Seite"  => "short",
        _              => "none"
    };

    /// <summary>
    /// Splits user text into a JSON string array; null, empty or whitespace-only input gives an
    /// empty array.
    /// </summary>
    private static JArray ToJArray(string? input, bool multiline = false)
    {
        if (string.IsNullOrWhiteSpace(input)) return [];
        // Multiline mode splits on CRLF or LF for the global boxes; otherwise commas for the
        // profile cells.
        var seps = multiline
            ? new[] { "\r\n", "\n" }
            : new[] { "," };
        // Entries are trimmed and blanks dropped, e.g. "a, ,b" gives ["a","b"].
        return new JArray(input
            .Split(seps, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0));
    }

    // ── Start/Stop ────────────────────────────────────────────────────────────

    private async Task ToggleExeAsync()
    {
        // The button is disabled while the start or stop runs, so a second click cannot
        // interleave.
        btnStartStop.Enabled = false;
        try
        {
            // A running process is killed together with its child processes, and the call awaits
            // its exit before clearing the reference.
            if (_proc is { HasExited: false })
            {
                _proc.Kill(entireProcessTree: true);
                await _proc.WaitForExitAsync();
                _proc = null;
                SetStatus("MailPrint EXE gestoppt.", Color.DarkOrange);
            }
            else
            {
                // The EXE is expected in the folder of the config file, or in the app folder when
                // the path has no directory part.
                string exe = Path.Combine(Path.GetDirectoryName(txtConfigPath.Text) ?? AppContext.BaseDirectory, "MailPrint.exe");
                if (!File.Exists(exe)) { SetStatus($"MailPrint.exe nicht gefunden: {exe}", Color.Red); return; }
                // EnableRaisingEvents is required for Exited to fire; UseShellExecute starts the
                // EXE as a separate program with its own folder as working directory.
                _proc = new Process
                {
                    StartInfo           = new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) },
                    EnableRaisingEvents = true
                };
                // Exited is raised off the UI thread, so the refresh is posted back with
                // BeginInvoke.
                _proc.Exited += (_, _) => BeginInvoke(RefreshStartStop);
                _proc.Start();
                SetStatus($"MailPrint EXE gestartet (PID {_proc.Id})", Color.DarkGreen);
            }
        }
        finally
        {
            // Runs on every path, including the early return when the EXE is missing, so the
            // button is always re-enabled and relabelled.
            btnStartStop.Enabled = true;
            RefreshStartStop();
        }
    }

    /// <summary>
    /// Runs one of four service actions through an elevated PowerShell process and reports the exit
    /// code.
    /// </summary>
    private async Task ServiceActionAsync(string action)
    {
        string cfgDir  = Path.GetDirectoryName(txtConfigPath.Text) ?? AppContext.BaseDirectory;
        // The scripts are looked up in the parent folder of the config file's folder.
        string installScript   = Path.Combine(cfgDir, "..", "install-service.ps1");
        string uninstallScript = Path.Combine(cfgDir, "..", "uninstall-service.ps1");

        // Bestätigung vor Installation/Deinstallation
        if (action is "install" or "uninstall")
        {
            string message = action == "install"
                ? "Dienst 'MailPrint' jetzt installieren?"
                : "Dienst 'MailPrint' wirklich deinstallieren?";
            var confirm = MessageBox.Show(message, "Bestätigung",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;
        }

        SetStatus($"Führe aus: {action}…", Color.DarkBlue);
        // Disables all four service buttons until the PowerShell process ends; the finally block
        // enables them again.
        DisableServiceButtons(true);
        try
        {
            string psCmd;
            switch (action)
            {
                // Script paths are made absolute and quoted, and the execution policy is bypassed
                // for that one run so the scripts can execute.
                case "install":   psCmd = $"-ExecutionPolicy Bypass -File \"{Path.GetFullPath(installScript)}\""; break;
                case "uninstall": psCmd = $"-ExecutionPolicy Bypass -File \"{Path.GetFullPath(uninstallScript)}\""; break;
                case "start":     psCmd = $"-Command Start-Service -Name '{ServiceName}'"; break;
                case "stop":      psCmd = $"-Command Stop-Service  -Name '{ServiceName}' -Force"; break;
                default: throw new ArgumentException(action);
            }
            // The runas verb with shell execute asks for elevation; if the prompt is declined,
            // Process.Start throws and the catch shows the message in the status label.
            var psi = new ProcessStartInfo
            {
                FileName        = "powershell",
                Arguments       = $"-NoProfile -NonInteractive {psCmd}",
                UseShellExecute = true,
                Verb            = "runas",
                WindowStyle     = ProcessWindowStyle.Hidden
            };
            using var p = Process.Start(psi);
            // Awaits the PowerShell process without blocking the UI; exit code 0 counts as
            // success, anything else is shown with its code.
            await p!.WaitForExitAsync();
            if (p.ExitCode == 0)
            {
                string doneMsg = action switch
                {
                    "install"   => "Dienst 'MailPrint' wurde erfolgreich installiert.",
                    "uninstall" => "Dienst 'MailPrint' wurde erfolgreich deinstalliert.",
                    "start"     => "Dienst 'MailPrint' wurde gestartet.",
                    "stop"      => "Dienst 'MailPrint' wurde beendet.",
                    _           => "Aktion erfolgreich."
                };
                SetStatus(doneMsg, Color.DarkGreen);
                MessageBox.Show(doneMsg, "Erfolgreich", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
                SetStatus($"'{action}' fehlgeschlagen (Code {p.ExitCode})", Color.Red);
        }
        catch (Exception ex) { SetStatus($"Fehler: {ex.Message}", Color.Red); }
        finally { DisableServiceButtons(false); RefreshStartStop(); }
    }

    /// <summary>
    /// Enables or disables the four service buttons, posting itself to the UI thread when called
    /// from another thread.
    /// </summary>
    private void DisableServiceButtons(bool disable)
    {
        if (InvokeRequired) { BeginInvoke(() => DisableServiceButtons(disable)); return; }
        btnInstall.Enabled = btnUninstall.Enabled = btnSvcStart.Enabled = btnSvcStop.Enabled = !disable;
    }

    /// <summary>
    /// Labels and colours the start/stop button from whether _proc is still running; called by the
    /// timer, the Exited handler and after each action.
    /// </summary>
    private void RefreshStartStop()
    {
        if (InvokeRequired) { BeginInvoke(RefreshStartStop); return; }
        // A null _proc or one that has exited counts as not running.
        bool running         = _proc is { HasExited: false };
        btnStartStop.Text    = running ? "⏹ EXE stoppen" : "▶ EXE starten";
        btnStartStop.BackColor = running ? Color.LightCoral : Color.LightGreen;
    }

    /// <summary>
    /// Writes the status text and colour, reposting itself to the UI thread when needed so
    /// background callers can use it.
    /// </summary>
    private void SetStatus(string msg, Color color)
    {
        if (InvokeRequired) { BeginInvoke(() => SetStatus(msg, color)); return; }
        lblStatus.Text      = msg;
        lblStatus.ForeColor = color;
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private static Button Btn(string text, int x, int y, int w, Color? bg = null)
    {
        // Every button is 26 px high; only the width and optional background colour vary.
        var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = 26 };
        if (bg.HasValue) b.BackColor = bg.Value;
        return b;
    }

    /// <summary>
    /// Adds a caption and a text box on one row and advances the caller's y through ref, so
    /// consecutive calls stack rows 28 px apart.
    /// </summary>
    private TextBox AddText(Control p, string label, ref int y, string def = "")
    {
        AddLabel(p, label, y);
        var tb = new TextBox { Left = Pad + LabelW, Top = y, Width = CtrlW, Text = def };
        p.Controls.Add(tb); y += RowH; return tb;
    }

    /// <summary>
    /// The caption is the check box's own text, so no separate label is added, but the box still
    /// sits in the input column.
    /// </summary>
    private CheckBox AddCheck(Control p, string label, ref int y, bool def)
    {
        var chk = new CheckBox { Text = label, Left = Pad + LabelW, Top = y, Width = 280, Checked = def };
        p.Controls.Add(chk); y += RowH; return chk;
    }

    /// <summary>
    /// Appends a colon and shifts the label 4 px down to line up with the text box on the same row.
    /// </summary>
    private static void AddLabel(Control p, string text, int y)
    {
        p.Controls.Add(new Label { Text = text + ":", Left = Pad, Top = y + 4, Width = LabelW, AutoSize = false });
    }

    /// <summary>
    /// Stops the refresh timer before the usual closing handling.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _timer.Stop();
        base.OnFormClosing(e);
    }
}
