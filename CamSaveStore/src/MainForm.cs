/*
 * Hosts the local control-center page in a WebView2 control and keeps the app reachable from a
 * tray icon. The constructor builds the window and tray, and the Load event runs InitAsync.
 * InitAsync creates the WebView2 environment in a profile folder under AppData, waits for the
 * local server's ping endpoint, then navigates. If that setup throws, ShowFallback covers the
 * window with a message and a button that opens the same URL in the default browser. ShowMotion
 * and ShowToFront can be called from other threads and re-queue themselves onto the UI thread.
 */
using CamSaveStore.Core;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;

namespace CamSaveStore;

// App window around the control center page: WebView2 pointed at http://localhost.
// Closing the window hides it to the tray.
internal sealed class MainForm : Form
{
    /// <summary>
    /// Its CoreWebView2 property can only be used after EnsureCoreWebView2Async in InitAsync has
    /// completed.
    /// </summary>
    readonly Microsoft.Web.WebView2.WinForms.WebView2 _web = new();
    readonly StoreOptions _options;
    readonly string _url;
    readonly NotifyIcon _tray;
    /// <summary>
    /// Only the tray's Quit item sets this, so OnFormClosing lets that close go through instead of
    /// hiding the window.
    /// </summary>
    bool _reallyQuit;
    /// <summary>
    /// Makes the "still running" balloon appear only on the first hide of a process run.
    /// </summary>
    bool _toldAboutTray;

    public MainForm(StoreOptions options)
    {
        _options = options;
        _url = $"http://localhost:{options.HttpPort}/";

        Text = "CamSave";
        MinimumSize = new Size(900, 560);
        Size = new Size(1280, 820);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(13, 17, 23);
        var icon = LoadIcon();
        // If icon.ico is missing or can't be loaded, the form keeps its default icon and the tray
        // uses SystemIcons.Application.
        if (icon is not null) Icon = icon;

        _web.Dock = DockStyle.Fill;
        _web.DefaultBackgroundColor = Color.FromArgb(13, 17, 23);
        Controls.Add(_web);

        _tray = new NotifyIcon
        {
            Icon = icon ?? SystemIcons.Application,
            Visible = true,
            Text = "CamSave",
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open CamSave", null, (_, _) => ShowToFront());
        menu.Items.Add("Open recordings folder", null, (_, _) => Autostart.OpenFolder(_options.Root));
        menu.Items.Add(new ToolStripSeparator());
        // Setting _reallyQuit before Close makes OnFormClosing allow the close. Application.Run in
        // Program.Main then returns.
        menu.Items.Add("Quit CamSave", null, (_, _) => { _reallyQuit = true; Close(); });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowToFront();
        // The balloon can be the tray hint or a motion alert, and both bring the window forward.
        _tray.BalloonTipClicked += (_, _) => ShowToFront();

        FormClosing += OnFormClosing;
        // InitAsync catches everything inside itself, so nothing escapes this async void handler.
        Load += async (_, _) => await InitAsync();
    }

    // X and Alt+F4 hide to tray (Close() at Windows-logoff still shuts the app down).
    void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Other close reasons, such as a Windows shutdown or task-manager close, take the else
        // branch and really close.
        if (!_reallyQuit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            if (!_toldAboutTray)
            {
                _toldAboutTray = true;
                _tray.ShowBalloonTip(3000, "CamSave is still running",
                    "It keeps recording in the background. Open or quit it from the tray icon.",
                    ToolTipIcon.Info);
            }
        }
        else
        {
            // The tray icon is removed as the app exits.
            _tray.Visible = false;
        }
    }

    async Task InitAsync()
    {
        try
        {
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CamSaveStore", "WebView2");
            Directory.CreateDirectory(data);
            // A null browser folder selects the installed WebView2 runtime. If no runtime is
            // found, this throws into the catch, which shows the fallback.
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;

            // Links that want a new window open in the real browser.
            _web.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                // Marking the request handled stops WebView2 from opening its own popup window.
                // Any failure to launch the browser is ignored.
                e.Handled = true;
                try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); }
                catch { }
            };

            await NavigateWhenReadyAsync();
        }
        catch (Exception ex)
        {
            ShowFallback(ex.Message);
        }
    }

    // Poll the hub server a beat so a cold start never shows an error page.
    async Task NavigateWhenReadyAsync()
    {
        // There are up to 40 tries. A hanging request costs up to 2 s plus 250 ms, about 90 s in
        // the worst case. A refused connection costs roughly 250 ms per try, about 10 s.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        for (var i = 0; i < 40; i++)
        {
            try
            {
                var r = await http.GetAsync(_url + "api/ping");
                // A non-success status or an exception just falls through to the delay and another
                // try.
                if (r.IsSuccessStatusCode) break;
            }
            catch { }
            await Task.Delay(250);
        }
        // The page is loaded even if the ping never succeeded.
        _web.CoreWebView2.Navigate(_url);
    }

    // Shown when WebView2 can't start (e.g. no runtime installed), so the window is never empty.
    void ShowFallback(string detail)
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(13, 17, 23) };
        var msg = new Label
        {
            Dock = DockStyle.Top,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 11f),
            Padding = new Padding(24),
            Height = 140,
            Text = "CamSave is running, but the in-app view needs the Microsoft Edge WebView2 " +
                   "Runtime.\n\nClick below to open the control center in your browser instead, " +
                   "or install the runtime and reopen CamSave.\n\n" + detail,
        };
        // The button isn't docked. Top = 150 places it just below the 140-pixel label docked at
        // the top.
        var open = new Button { Text = "Open in browser", AutoSize = true, Left = 24, Top = 150 };
        open.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true }); } catch { }
        };
        panel.Controls.Add(open);
        panel.Controls.Add(msg);
        Controls.Add(panel);
        // This places the panel above the WebView2 control, which already fills the form.
        panel.BringToFront();
    }

    static Icon? LoadIcon()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "icon.ico");
            if (File.Exists(path)) return new Icon(path);
        }
        catch { }
        return null;
    }

    public void ShowMotion(string camera, DateTimeOffset at)
    {
        if (InvokeRequired)
        {
            // BeginInvoke queues the call on the UI thread and returns at once, so the calling
            // thread doesn't wait for the UI.
            BeginInvoke(new Action(() => ShowMotion(camera, at)));
            return;
        }
        // The ":t" format gives the short local time in the current culture, for example 14:05.
        _tray.ShowBalloonTip(5000, "Motion: " + camera, $"Movement seen at {at.LocalDateTime:t}. Click to watch.", ToolTipIcon.Info);
    }

    public void ShowToFront()
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(ShowToFront));
            return;
        }
        // A minimized window is restored first so that Show actually makes it visible. Activate
        // and BringToFront then give it focus.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        BringToFront();
    }
}
