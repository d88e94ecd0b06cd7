/*
 * Hosts a WebView2 browser in a Windows Forms window with a menu bar and a status strip, and
 * switches between the live site at BaseUrl and a local server. The constructor builds the menus,
 * the status bar, the LocalServer object and the browser control, then waits for the Shown event.
 * InitWebViewAsync then configures the browser, wires the navigation events, closes the splash and
 * navigates home. When a live navigation fails, NavigationCompleted shows an overlay panel whose
 * buttons retry or call GoOffline, which starts the local server if needed and navigates to it.
 * Successful loads hide the panel and set the status text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TalroRel;

/// <summary>
/// Native TALROREL host: branded shell + native menus + native status bar + WebView2 surface.
/// - Default: loads https://loans.lending.example (full live system).
/// - Offline: toggles to an embedded local HTTP server that serves the same web app from
///   a local SQLite snapshot (read-only) so teams on unreliable networks can still work.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// Pages are classed as live by a StartsWith test against this prefix, both in
    /// NavigationCompleted and in the retry button; NavigateHome appends "/" to it.
    /// </summary>
    private const string BaseUrl = "https://loans.lending.example";
    private const string ConfigDirName = "TalroRel";
    private WebView2 _web = null!;
    private SplashForm? _splash;
    private StatusStrip _status = null!;
    private ToolStripStatusLabel _statusMode = null!;
    private ToolStripStatusLabel _statusVersion = null!;
    private Panel? _offlinePanel;
    /// <summary>
    /// Set on every NavigationStarting, including local and failing loads, so it holds the address
    /// most recently attempted rather than the last one that succeeded.
    /// </summary>
    private string? _lastNavUrl;
    private LocalServer? _local;
    private string? _offlineDataDir;
    private string? _webrootDir;
    private const int LocalPort = 7744;           // Fixed port so we can rebuild the URL on demand
    /// <summary>
    /// A new value for each form instance; the "N" format gives 32 hex digits with no hyphens. It
    /// is handed to LocalServer at construction.
    /// </summary>
    private readonly string _localToken = Guid.NewGuid().ToString("N");
    private readonly HttpClient _http = new();

    public MainForm(SplashForm splash)
    {
        _splash = splash;

        // Config folder
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _configDir = Path.Combine(local, ConfigDirName);
        // A failure here is swallowed; BuildLocalServer and InitWebViewAsync each catch their own
        // errors if the folder cannot be used.
        try { Directory.CreateDirectory(_configDir); } catch { /* ignore */ }

        Text = "TALROREL v" + Program.AppVersion;

        // Icon
        Icon = LoadAppIcon();

        // Responsive size: 85% width, 88% height, no larger than work area
        ApplyResponsiveSize();
        StartPosition = FormStartPosition.CenterScreen;
        BuildMenuBar();
        BuildStatusBar();
        // Must run after _configDir is assigned, because the offline data folder is combined under
        // it.
        BuildLocalServer();
        _web = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(_web);
        // WinForms docks the front-most control last, so bringing the Fill browser to the front
        // makes it take only the space left between the top menu and the bottom status strip.
        _web.BringToFront();

        // Deferred to Shown so the window handle exists before the core is created; the async
        // lambda is fire-and-forget, so InitWebViewAsync must catch its own exceptions.
        Shown += async (_, _) => await InitWebViewAsync();
        // The empty catch means an error from Stop cannot interrupt closing.
        FormClosing += (_, _) => { try { _local?.Stop(); } catch { } };
    }

    private void ApplyResponsiveSize()
    {
        // Compute fractions of the primary work area (excludes taskbar)
        var wa = Screen.PrimaryScreen.WorkingArea;
        int targetWidth = (int)(wa.Width * 0.85);
        int targetHeight = (int)(wa.Height * 0.88);
        // Clamp to work area
        targetWidth = Math.Max(1000, Math.Min(targetWidth, wa.Width));
        // Example: a 1920×1040 work area gives 1632×915, inside both bounds; a 1024×728 area gives
        // 870×640, which Max raises to 1000×680. Because Max is applied last, the 1000×680 floor
        // takes precedence over the work-area cap.
        targetHeight = Math.Max(680,  Math.Min(targetHeight, wa.Height));
        Size = new Size(targetWidth, targetHeight);
        // Keep reasonable min bounds even on huge monitors
        MinimumSize = new Size(900, 600);
    }

    /// <summary>
    /// Uses the stock application icon when icon.ico is not beside the executable or cannot be
    /// loaded.
    /// </summary>
    private Icon LoadAppIcon()
    {
        try
        {
            string ico = Path.Combine(AppContext.BaseDirectory, "icon.ico");
            if (File.Exists(ico))
                return new Icon(ico);
        }
        catch { }
        return SystemIcons.Application;
    }

    private void BuildMenuBar()
    {
        var mb = new MenuStrip { Dock = DockStyle.Top };
        var mFile = new ToolStripMenuItem("File");
        // The null-conditionals make Reload a no-op until the browser core exists.
        mFile.DropDownItems.Add(new ToolStripMenuItem("Reload", null, (_, _) => { try { _web?.CoreWebView2?.Reload(); } catch { } }) { ShortcutKeys = Keys.Control | Keys.R });
        mFile.DropDownItems.Add(new ToolStripMenuItem("Go online (home)", null, (_, _) => NavigateHome()));
        mFile.DropDownItems.Add(new ToolStripSeparator());
        mFile.DropDownItems.Add(new ToolStripMenuItem("Exit", null, (_, _) => Close()));

        var mView = new ToolStripMenuItem("View");
        // Each click steps the zoom by 0.1, and only after the core exists. Built-in zoom control
        // and browser accelerator keys are disabled in InitWebViewAsync, so these items take their
        // place.
        mView.DropDownItems.Add(new ToolStripMenuItem("Zoom in", null, (_, _) => { if (_web?.CoreWebView2 != null) _web.ZoomFactor += 0.1; }) { ShortcutKeys = Keys.Control | Keys.Oemplus });
        mView.DropDownItems.Add(new ToolStripMenuItem("Zoom out", null, (_, _) => { if (_web?.CoreWebView2 != null) _web.ZoomFactor -= 0.1; }) { ShortcutKeys = Keys.Control | Keys.OemMinus });
        mView.DropDownItems.Add(new ToolStripMenuItem("Reset zoom", null, (_, _) => { if (_web?.CoreWebView2 != null) _web.ZoomFactor = 1.0; }) { ShortcutKeys = Keys.Control | Keys.D0 });

        var mHelp = new ToolStripMenuItem("Help");
        mHelp.DropDownItems.Add(new ToolStripMenuItem("Visit lending.example", null, (_, _) => OpenExternal("https://lending.example/loan")));
        mHelp.DropDownItems.Add(new ToolStripMenuItem("About", null, (_, _) => MessageBox.Show("TALROREL v" + Program.AppVersion + "\n\nLoan management system.\n(c) 2026 TALROREL", "About", MessageBoxButtons.OK, MessageBoxIcon.Information)));

        mb.Items.Add(mFile);
        mb.Items.Add(mView);
        mb.Items.Add(mHelp);
        // Registering the strip as the main menu lets the form handle the items' ShortcutKeys.
        MainMenuStrip = mb;
        Controls.Add(mb);
    }

    private void BuildStatusBar()
    {
        _status = new StatusStrip { Dock = DockStyle.Bottom };
        _statusMode = new ToolStripStatusLabel("Connecting…") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        _statusVersion = new ToolStripStatusLabel("v" + Program.AppVersion);
        _status.Items.Add(_statusMode);
        _status.Items.Add(_statusVersion);
        Controls.Add(_status);
    }

    private void BuildLocalServer()
    {
        try
        {
            _offlineDataDir = Path.Combine(_configDir, "offline-db");
            Directory.CreateDirectory(_offlineDataDir);
            // Serve the same web app that runs live (bundled dist)
            _webrootDir = Path.Combine(AppContext.BaseDirectory, "webroot");
            string dbPath = Path.Combine(_offlineDataDir, "loans.db");
            // The webroot argument depends on whether the webroot folder exists. Any exception
            // from creating the data folder or from the constructor leaves _local null, and
            // GoOffline then reports that offline mode is unavailable.
            _local = new LocalServer(LocalPort, _localToken, Directory.Exists(_webrootDir) ? _webrootDir : "", dbPath);
        }
        catch { _local = null; }
    }

    // ---- WebView2 init / navigation ----

    private string? _configDir;
    private async Task InitWebViewAsync()
    {
        try
        {
            // Browser profile data lives in a "webview2" folder under the per-user config
            // directory, so it persists between runs.
            string userDataFolder = Path.Combine(_configDir!, "webview2");
            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await _web.EnsureCoreWebView2Async(env);
            var cw = _web.CoreWebView2;

            // Appends the app's name and version to the default user agent of every request.
            cw.Settings.UserAgent += " TalroRel/" + Program.AppVersion;
            cw.Settings.AreDevToolsEnabled = false;
            cw.Settings.AreDefaultContextMenusEnabled = false;
            cw.Settings.IsZoomControlEnabled = false;
            cw.Settings.IsStatusBarEnabled = false;
            cw.Settings.AreBrowserAcceleratorKeysEnabled = false;
            cw.Settings.IsSwipeNavigationEnabled = false;
            // With the built-in error page off, NavigationCompleted's offline panel is what the
            // user sees when a live load fails.
            cw.Settings.IsBuiltInErrorPageEnabled = false;
            cw.Settings.IsPasswordAutosaveEnabled = false;
            cw.Settings.IsGeneralAutofillEnabled = false;

            // New-window: web addresses open in the default browser; other schemes and local files are dropped
            cw.NewWindowRequested += (_, e) =>
            {
                // Marking the event handled before the scheme check means WebView2 never opens a
                // popup window of its own.
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                    try { OpenExternal(e.Uri); } catch { }
            };

            cw.NavigationStarting += (_, e) =>
            {
                _lastNavUrl = e.Uri;
            };

            cw.NavigationCompleted += (_, e) =>
            {
                try
                {
                    // Example: a failed load while Source begins with BaseUrl shows the panel. A
                    // failure on any other host takes the else branch, which hides the panel.
                    string current = cw.Source ?? "";
                    bool isLive = current.StartsWith(BaseUrl, StringComparison.OrdinalIgnoreCase);
                    if (!e.IsSuccess && isLive)
                    {
                        ShowOfflinePanel();
                    }
                    else
                    {
                        HideOfflinePanel();
                        bool isLocal = _local != null && current.StartsWith(_local.BaseUrl, StringComparison.OrdinalIgnoreCase);
                        // Any address not under the local server, including external hosts, is
                        // reported with the online text.
                        _statusMode.Text = isLocal ? "Offline — read-only (last synced data)" : "Online — loans.lending.example";
                    }
                }
                catch { }
            };

            // The splash is closed and the window brought forward only once the browser core
            // exists.
            _splash?.Close();
            Opacity = 1;
            ShowInTaskbar = true;
            Activate();

            // Cold boot: try live URL first
            NavigateHome();
        }
        catch (Exception ex)
        {
            // On failure the form stays open with no browser core, so menu actions that check
            // CoreWebView2 do nothing and NavigateHome's catch absorbs its null access.
            _splash?.Close();
            MessageBox.Show("WebView2 failed to initialise.\n\n" + ex.Message + "\n\nThe Microsoft Edge WebView2 Runtime may be missing. Install it from https://go.microsoft.com/fwlink/p/?LinkId=2124703", "TALROREL", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void NavigateHome()
    {
        try
        {
            // The panel is hidden first so the browser is visible while the new page loads.
            HideOfflinePanel();
            _web.CoreWebView2.Navigate(BaseUrl + "/");
        }
        catch { }
    }

    private void GoOffline()
    {
        if (_local == null) { MessageBox.Show("Offline mode is not available in this build.", "TALROREL"); return; }
        // The server is started on first use and on any later call that finds it stopped; an
        // existing running instance is reused.
        if (!_local.IsRunning) _local.Start();
        HideOfflinePanel();
        // Navigate to local server root — it serves the exact same web app from cached DB
        try
        {
            _web.CoreWebView2.Navigate(_local.BaseUrl + "/");
        }
        catch { }
    }

    private void ShowOfflinePanel()
    {
        // The panel is built once on the first failure and reused on later ones.
        if (_offlinePanel == null)
        {
            _offlinePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(248, 250, 252),
            };
            var stack = new Panel { Width = 460, Height = 240, Anchor = AnchorStyles.None } ;
            _offlinePanel.Controls.Add(stack);
            _offlinePanel.Resize += (_, _) =>
            {
                stack.Left = (_offlinePanel.Width - stack.Width) / 2;
                // Example: a 1200×800 panel places the 460×240 stack at left 370, top 280.
                stack.Top = (_offlinePanel.Height - stack.Height) / 2;
            };

            var title = new Label { Text = "You’re offline", Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), Dock = DockStyle.Top, Height = 38, TextAlign = ContentAlignment.MiddleCenter };
            var desc = new Label { Text = "Couldn’t reach loans.lending.example.\nYou can keep viewing your last-synced data in read-only mode.", Font = new Font("Segoe UI", 9.5F), ForeColor = Color.FromArgb(100, 116, 139), Dock = DockStyle.Top, Height = 56, TextAlign = ContentAlignment.MiddleCenter };

            var btnRow = new Panel { Dock = DockStyle.Top, Height = 60 };
            var retry = new Button { Text = "Retry connection", Width = 150, Height = 38, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(16, 159, 110), ForeColor = Color.White, Cursor = Cursors.Hand };
            retry.FlatAppearance.BorderSize = 0;
            // Returns to the failed page only when the last attempted address was live; otherwise
            // it goes home.
            retry.Click += (_, _) => { try { if (!string.IsNullOrEmpty(_lastNavUrl) && _lastNavUrl.StartsWith(BaseUrl)) _web.CoreWebView2.Navigate(_lastNavUrl); else NavigateHome(); } catch { } };
            var offlineBtn = new Button { Text = "Work offline", Width = 140, Height = 38, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(15, 23, 42), Cursor = Cursors.Hand };
            offlineBtn.FlatAppearance.BorderColor = Color.FromArgb(226, 232, 240);
            offlineBtn.Click += (_, _) => { GoOffline(); };
            btnRow.Controls.Add(retry);
            btnRow.Controls.Add(offlineBtn);
            // Example: in a 460-wide row the buttons total 150+12+140=302, so start is 79, retry
            // sits at 79 and "Work offline" sits at 241.
            btnRow.Resize += (_, _) => { int gap = 12; int totalW = retry.Width + gap + offlineBtn.Width; int start = (btnRow.Width - totalW) / 2; retry.Left = start; retry.Top = 8; offlineBtn.Left = start + retry.Width + gap; offlineBtn.Top = 8; };

            stack.Controls.Add(btnRow);
            stack.Controls.Add(desc);
            // The Top-docked children are added bottom-up because the last added docks first,
            // giving title, then description, then buttons.
            stack.Controls.Add(title);
            Controls.Add(_offlinePanel);
        }
        // Bringing the panel to the front puts it over the browser, which is also docked Fill.
        _offlinePanel.BringToFront();
        _offlinePanel.Visible = true;
        _statusMode.Text = "Offline";
    }

    /// <summary>
    /// Restoring the browser to the front matters because the hidden panel may still be ahead of it
    /// in z-order.
    /// </summary>
    private void HideOfflinePanel() { if (_offlinePanel != null) _offlinePanel.Visible = false; if (_web != null) _web.BringToFront(); }

    private void OpenExternal(string url)
    {
        // UseShellExecute must be true for a URL to open in the default handler; a launch failure
        // is ignored.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { }
    }
}
