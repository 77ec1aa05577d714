/*
 * Hosts a web interface in WebView2 and acts as its native side. Page script posts JSON requests
 * carrying an id and an op; OnMessage routes them through HandleOp and then HandleMeetOp, and
 * posts a reply with the same id holding either a result or an error. The form owns the tray icon,
 * the remote viewer windows keyed by device id, and the meeting windows keyed by meeting key. It
 * also runs timers for update checks and recording sync. One JsonObject of settings, loaded at
 * construction, drives theme, layout, window bounds and close behaviour, and it is written back on
 * saveSettings and on close. InitAsync runs once, when the form first becomes visible, and starts
 * the timers and meeting support only after navigation begins.
 */
using System.Drawing;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Lorvoria.Desktop;

internal sealed class MainForm : Form
{
    /// <summary>
    /// A virtual origin: every request under UiRoot is answered by ServeUi from embedded resources,
    /// and NavigationStarting uses the same prefix to keep the view on the interface.
    /// </summary>
    private const string UiHost = "renbelix.desktop";
    private static readonly string UiRoot = $"https://{UiHost}/";

    private readonly WebView2 _web = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Product.DarkBackground,
    };
    private readonly ApiClient _api = new();
    private readonly Updater _updater = new();
    /// <summary>
    /// Open remote viewers by device id. An entry is removed when its window closes, and a disposed
    /// entry is replaced on the next open.
    /// </summary>
    private readonly Dictionary<int, ViewerForm> _remotes = new();
    /// <summary>
    /// Replaced wholesale by saveSettings, so any code reading it must go through this field rather
    /// than keep a reference.
    /// </summary>
    private JsonObject _settings = SettingsStore.Load();
    private System.Windows.Forms.Timer? _updateTimer;
    private readonly NotifyIcon _tray;
    private bool _startHidden;
    private bool _quitting;
    /// <summary>
    /// Set when installUpdate has already launched the installer, so OnClosing does not launch the
    /// ready installer a second time.
    /// </summary>
    private bool _pendingInstallerLaunched;
    /// <summary>
    /// VisibleChanged fires on every show, so this flag keeps InitAsync to a single run.
    /// </summary>
    private bool _initStarted;

    /// <summary>
    /// Keyed by MeetWeb.MeetingKey, so different URLs for the same meeting share one window.
    /// </summary>
    private readonly Dictionary<string, MeetWindow> _meetings = new();
    private RecordingSync? _sync;
    private System.Windows.Forms.Timer? _syncTimer;
    /// <summary>
    /// Stays false until the page sends meetInfo; before then, pending links are left on disk to be
    /// picked up later.
    /// </summary>
    private bool _uiReady;

    internal ApiClient Api => _api;
    /// <summary>
    /// A missing setting counts as enabled.
    /// </summary>
    internal bool AutoSaveRecordings => _settings["autoSaveRecordings"]?.GetValue<bool>() ?? true;

    public MainForm(bool startHidden)
    {
        _startHidden = startHidden;
        Text = "RenbeLix";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        // The layout comes from the loaded settings, so the window reopens in the layout and size
        // it last used.
        MinimumSize = MinSizeFor(LayoutMode);
        StartPosition = FormStartPosition.Manual;
        BackColor = Product.DarkBackground;
        LoadBounds(LayoutMode);
        Controls.Add(_web);

        _tray = new NotifyIcon
        {
            Icon = Icon,
            Text = "RenbeLix",
            Visible = false,
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open RenbeLix", null, (_, _) => BringToFrontFromOtherInstance());
        menu.Items.Add(new ToolStripSeparator());
        // Setting _quitting first makes OnClosing exit for real instead of hiding to the tray.
        menu.Items.Add("Quit", null, (_, _) => { _quitting = true; Close(); });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => BringToFrontFromOtherInstance();

        // BeginInvoke runs the handler on the form's thread. Only a sign-out, seen as a null
        // token, is reported to the page.
        _api.SessionChanged += () =>
            BeginInvoke(new Action(() =>
            {
                if (_api.Token == null) Post(new JsonObject { ["event"] = "signedOut" });
            }));

        ApplyTheme();

        // Also fires on hide, so only a show triggers initialisation. A hidden start therefore
        // delays creating WebView2 until the window is first shown.
        VisibleChanged += async (_, _) =>
        {
            if (Visible) await InitAsync();
        };
        FormClosing += OnClosing;
    }

    /// <summary>
    /// Hidden start keeps the tray icon alive: the handle is created first so the
    /// NotifyIcon can show, and the window itself stays hidden.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // This acts only on the first call, before the handle exists: the request to show is
        // turned into a hide. Later calls pass through unchanged.
        if (_startHidden && !IsHandleCreated)
        {
            CreateHandle();
            _tray.Visible = true;
            value = false;
        }
        base.SetVisibleCore(value);
    }

    /// <summary>
    /// A second launch just shows this window, restores it and brings it forward.
    /// </summary>
    public void BringToFrontFromOtherInstance()
    {
        _startHidden = false;
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
        // Does nothing until the page has reported ready through meetInfo.
        OpenPendingLink();
    }

    // ------------------------------------------------------------------ WebView2

    private async Task InitAsync()
    {
        if (_initStarted) return;
        _initStarted = true;

        var env = await WebHost.Environment;
        await _web.EnsureCoreWebView2Async(env);
        var core = _web.CoreWebView2;

        // Dev tools, the default context menus and the browser accelerator keys are all switched
        // on or off together by the one WebHost.DevTools flag.
        core.Settings.AreDevToolsEnabled = WebHost.DevTools;
        core.Settings.AreDefaultContextMenusEnabled = WebHost.DevTools;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsBuiltInErrorPageEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = WebHost.DevTools;

        // The wildcard sends every request to the virtual host, of every resource type, to
        // ServeUi.
        core.AddWebResourceRequestedFilter(UiRoot + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += ServeUi;

        // Never leave the UI. Other pages open in the browser.
        core.NavigationStarting += (_, e) =>
        {
            // The prefix check ignores case. Any other address is cancelled and handed to the
            // system through Native.OpenExternal.
            if (!e.Uri.StartsWith(UiRoot, StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                Native.OpenExternal(e.Uri);
            }
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Marking the request handled stops WebView2 from opening its own popup window.
            e.Handled = true;
            Native.OpenExternal(e.Uri);
        };

        core.WebMessageReceived += async (_, e) => await OnMessage(e.WebMessageAsJson);

        // Navigation comes after all the handlers are attached, so the very first request is
        // already served by ServeUi.
        core.Navigate(UiRoot + "index.html");
        StartUpdateChecks();
        StartMeet();
    }

    private bool AutoUpdate => _settings["autoUpdate"]?.GetValue<bool>() ?? true;

    private void StartUpdateChecks()
    {
        // The first tick comes after 15 seconds. The tick then resets the interval to 21,600,000
        // ms, which is 6 hours, for every later check.
        _updateTimer = new System.Windows.Forms.Timer { Interval = 15_000 };
        _updateTimer.Tick += async (_, _) =>
        {
            _updateTimer.Interval = 21_600_000;
            await CheckForUpdate(true);
        };
        _updateTimer.Start();
    }

    /// <summary>
    /// When an update is available, auto-update is on and nothing is downloaded yet, the code posts
    /// the status, downloads while ignoring any failure, and posts the status again. A manual check
    /// posts only when an update is available; its caller gets the status in the reply anyway.
    /// </summary>
    private async Task CheckForUpdate(bool background)
    {
        await _updater.CheckAsync();
        if (_updater.Available && AutoUpdate && _updater.ReadyInstaller == null)
        {
            Post(new JsonObject { ["event"] = "update", ["status"] = _updater.Status() });
            try { await _updater.DownloadAsync(); } catch { }
        }
        if (background || _updater.Available)
            Post(new JsonObject { ["event"] = "update", ["status"] = _updater.Status() });
    }

    /// <summary>
    /// Serves the bundled interface from embedded resources on its own origin.
    /// Page script talks to the host only through the web message channel.
    /// </summary>
    private void ServeUi(object? _, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // For example, UiRoot + "css/app.css" becomes the resource "ui/css/app.css". A bare root
        // gives an empty path, which is mapped to index.html.
        var path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
        if (path.Length == 0) path = "index.html";

        var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ui/" + path);

        var env = _web.CoreWebView2.Environment;
        if (stream == null)
        {
            // A missing resource gets a 404 response with no headers.
            e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }

        // The type is chosen from the lower-cased extension, and unknown extensions are sent as a
        // plain byte stream.
        var type = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".svg" => "image/svg+xml",
            ".woff2" => "font/woff2",
            _ => "application/octet-stream",
        };

        // no-store makes every load read the embedded resources again. The policy keeps scripts,
        // styles and images on this origin and sets connect-src to 'none', which blocks fetch and
        // XHR, so the page must reach the host through web messages.
        e.Response = env.CreateWebResourceResponse(stream, 200, "OK",
            $"Content-Type: {type}\r\n" +
            "Cache-Control: no-store\r\n" +
            "Content-Security-Policy: default-src 'self'; img-src 'self' data:; " +
            "style-src 'self' 'unsafe-inline'; script-src 'self'; connect-src 'none'");
    }

    /// <summary>
    /// Messages sent before CoreWebView2 exists are dropped without notice.
    /// </summary>
    private void Post(JsonObject msg)
    {
        if (_web.CoreWebView2 != null)
            _web.CoreWebView2.PostWebMessageAsJson(msg.ToJsonString());
    }

    private async Task OnMessage(string json)
    {
        JsonObject? msg;
        // Malformed JSON, or JSON that is not an object, is dropped with no reply at all.
        try { msg = JsonNode.Parse(json) as JsonObject; } catch { return; }
        if (msg == null) return;

        // DeepClone is needed because a JsonNode can have only one parent, and this id is attached
        // to the reply.
        var id = msg["id"]?.DeepClone();
        var op = msg["op"]?.ToString() ?? "";
        var args = msg["args"] as JsonObject ?? new JsonObject();
        var reply = new JsonObject { ["id"] = id };

        try
        {
            // Any exception from a handler becomes an error string, so the page always gets a
            // reply for a request it sent.
            reply["result"] = await HandleOp(op, args);
        }
        catch (Exception ex)
        {
            reply["error"] = ex.Message;
        }
        Post(reply);
    }

    private async Task<JsonNode?> HandleOp(string op, JsonObject a)
    {
        switch (op)
        {
            case "init":
                return new JsonObject
                {
                    ["signedIn"] = _api.Token != null && _api.FullySignedIn,
                    ["email"] = _api.Email,
                    ["settings"] = _settings.DeepClone(),
                    ["launchAtSignIn"] = SettingsStore.LaunchAtSignIn,
                    ["version"] = ApiClient.Version,
                    ["server"] = Product.Server,
                    ["systemDark"] = Native.SystemUsesDarkTheme(),
                    ["platform"] = "windows",
                    ["product"] = "RenbeLix",
                    ["meetServer"] = Product.Server,
                };

            case "login":
            {
                var r = await _api.LoginAsync(
                    a["email"]?.ToString() ?? "",
                    a["password"]?.ToString() ?? "",
                    a["remember"]?.GetValue<bool>() ?? true);
                return Wrap(r);
            }

            case "api":
            {
                // Missing arguments default to GET, "/" and a 30-second timeout.
                var r = await _api.SendAsync(
                    a["method"]?.ToString() ?? "GET",
                    a["path"]?.ToString() ?? "/",
                    a["body"]?.DeepClone(),
                    a["timeout"]?.GetValue<int>() ?? 30);
                return Wrap(r);
            }

            case "logout":
                // Remote and meeting windows are closed before sign-out. Cookies and DOM storage
                // are then cleared for the whole WebView2 profile.
                foreach (var v in _remotes.Values.ToList()) v.Close();
                CloseMeetings();
                await _api.SignOutAsync();
                await _web.CoreWebView2.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.Cookies |
                    CoreWebView2BrowsingDataKinds.AllDomStorage);
                return true;

            case "remote":
                // The id is required; if it is missing, the exception turns into an error reply.
                OpenRemote(a["id"]!.GetValue<int>(), a["name"]?.ToString() ?? "Remote");
                return true;

            case "openUrl":
                Native.OpenExternal(a["url"]?.ToString() ?? "");
                return true;

            case "openSite":
                Native.OpenSite(a["url"]?.ToString() ?? "");
                return true;

            case "saveSettings":
                if (a["settings"] is JsonObject s)
                {
                    // The page's settings do not carry window bounds. So the current bounds are
                    // first written under the old layout's key, and both bounds keys are then
                    // copied into the incoming object. Example: switching from full to slim saves
                    // the current window under "window", keeps "windowSlim", and then ApplyLayout
                    // loads "windowSlim".
                    var oldLayout = LayoutMode;
                    KeepBounds(oldLayout);

                    var incoming = (JsonObject)s.DeepClone();
                    foreach (var key in new[] { BoundsKey("full"), BoundsKey("slim") })
                    {
                        var node = _settings[key];
                        if (node != null) incoming[key] = node.DeepClone();
                    }
                    _settings = incoming;

                    if (LayoutMode != oldLayout) ApplyLayout(LayoutMode);
                    SettingsStore.Save(_settings);
                    ApplyTheme();
                }
                // Changed only when the argument is present as a JSON value.
                if (a["launchAtSignIn"] is JsonValue lv) SettingsStore.LaunchAtSignIn = lv.GetValue<bool>();
                return true;

            case "updateStatus":
                return _updater.Status();

            case "checkUpdate":
                await CheckForUpdate(false);
                return _updater.Status();

            case "installUpdate":
            {
                // The close is queued with BeginInvoke so that this request's reply is posted
                // before the form closes.
                var path = await _updater.DownloadAsync();
                Updater.Launch(path, true);
                _quitting = true;
                _pendingInstallerLaunched = true;
                BeginInvoke(new Action(Close));
                return true;
            }

            case "copy":
                Clipboard.SetText(a["text"]?.ToString() ?? "");
                return true;

            // Secrets are cleared after a short time, but only while the clipboard
            // still holds what we put there.
            case "copySecret":
            {
                var text = a["text"]?.ToString() ?? "";
                // The delay is in seconds, 30 by default and clamped to 0..600; 0 leaves the
                // secret on the clipboard. Empty text returns false without touching the
                // clipboard.
                var clearAfter = Math.Clamp(a["clearAfter"]?.GetValue<int>() ?? 30, 0, 600);
                if (text.Length == 0) return false;
                Clipboard.SetText(text);
                if (clearAfter > 0)
                {
                    var timer = new System.Windows.Forms.Timer { Interval = clearAfter * 1000 };
                    timer.Tick += (_, _) =>
                    {
                        // A one-shot timer: it is disposed on its first tick.
                        timer.Dispose();
                        try
                        {
                            // Comparing the text first leaves anything the user copied since then
                            // untouched. Clipboard errors are ignored.
                            if (Clipboard.ContainsText() && Clipboard.GetText() == text)
                                Clipboard.Clear();
                        }
                        catch { }
                    };
                    timer.Start();
                }
                return true;
            }

            // Meeting and recording requests.
            default:
            {
                // Ops not matched here are tried as meeting ops; anything still unknown throws and
                // is answered with the error "Unknown request".
                var (handled, result) = await HandleMeetOp(op, a);
                if (handled) return result;
                throw new InvalidOperationException("Unknown request");
            }
        }
    }

    /// <summary>
    /// Shapes an API result for the page, cloning Data so it can be attached to the reply.
    /// </summary>
    private static JsonObject Wrap(ApiClient.Result r) => new()
    {
        ["status"] = r.Status,
        ["data"] = r.Data?.DeepClone(),
        ["error"] = r.Error,
    };

    // ------------------------------------------------------------------ remote viewer

    private void OpenRemote(int deviceId, string name)
    {
        // Ignored without any reply detail while signed out.
        if (_api.Token == null) return;
        // An open viewer for the same device is restored and focused rather than opened twice.
        if (_remotes.TryGetValue(deviceId, out var existing) && !existing.IsDisposed)
        {
            if (existing.WindowState == FormWindowState.Minimized)
                existing.WindowState = FormWindowState.Normal;
            existing.Activate();
            return;
        }
        // The query carries the current Unix time in milliseconds.
        var url = $"{Product.Server}/remote-launch/{deviceId}?openStartedAt={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        var viewer = new ViewerForm(url, $"{name} — Lorvoria Remote", _api.Token, _api.Email ?? "",
            Dark, _settings["remoteMaximized"]?.GetValue<bool>() ?? true);
        _remotes[deviceId] = viewer;
        // The page is told when a viewer closes, so it can update its device list.
        viewer.FormClosed += (_, _) =>
        {
            _remotes.Remove(deviceId);
            Post(new JsonObject { ["event"] = "remoteClosed", ["id"] = deviceId });
        };
        viewer.Show();
    }

    // ------------------------------------------------------------------ theme & layout

    private bool Dark => (_settings["theme"]?.ToString() ?? "dark") switch
    {
        "light" => false,
        "system" => Native.SystemUsesDarkTheme(),
        _ => true,
    };

    private void ApplyTheme()
    {
        var dark = Dark;
        BackColor = dark ? Product.DarkBackground : Color.FromArgb(246, 248, 252);
        _web.DefaultBackgroundColor = BackColor;
        // Before the handle exists, styling is put off to HandleCreated, and Dark is read again at
        // that point.
        if (IsHandleCreated) Native.StyleTitleBar(Handle, dark);
        else HandleCreated += (_, _) => Native.StyleTitleBar(Handle, Dark);
    }

    /// <summary>
    /// Any value other than "slim", including none, means the full layout.
    /// </summary>
    private string LayoutMode => _settings["layout"]?.ToString() == "slim" ? "slim" : "full";

    private static string BoundsKey(string layout) => layout == "slim" ? "windowSlim" : "window";
    private static Size MinSizeFor(string layout) => layout == "slim"
        ? new Size(340, 480) : new Size(980, 620);

    /// <summary>
    /// The two layouts size the window differently, so switching moves to the size that
    /// layout was last used at. Maximized is kept on a window but never copied between
    /// the two layouts.
    /// </summary>
    private void ApplyLayout(string layout)
    {
        // The window is restored first so that Bounds sets the normal size. MinimumSize is cleared
        // during LoadBounds so a slim size such as 400x780 is not clamped up to the full minimum
        // of 980x620.
        if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
        MinimumSize = Size.Empty;
        LoadBounds(layout);
        MinimumSize = MinSizeFor(layout);
    }

    /// <summary>
    /// First run: the full window is centred on the screen, the slim window sits at
    /// the right edge of the screen.
    /// </summary>
    private void LoadBounds(string layout)
    {
        var slim = layout == "slim";
        // Missing fields fall back to the layout's default size. If the saved rectangle no longer
        // meets its screen's working area, for instance after a monitor is removed, the window is
        // centred with the saved size.
        if (_settings[BoundsKey(layout)] is JsonObject b)
        {
            var r = new Rectangle(
                b["x"]?.GetValue<int>() ?? 0,
                b["y"]?.GetValue<int>() ?? 0,
                b["w"]?.GetValue<int>() ?? (slim ? 400 : 1320),
                b["h"]?.GetValue<int>() ?? (slim ? 780 : 840));
            var screen = Screen.FromRectangle(r).WorkingArea;
            if (screen.IntersectsWith(r)) Bounds = r;
            else CentreOn(screen, slim, r.Width, r.Height);
        }
        else
        {
            // With no saved bounds, the window uses the screen it is on if the handle exists, and
            // the primary screen otherwise.
            var screen = (IsHandleCreated ? Screen.FromHandle(Handle) : Screen.PrimaryScreen!).WorkingArea;
            CentreOn(screen, slim, slim ? 400 : 1320, slim ? 780 : 840);
        }

        // Maximising after setting Bounds keeps the saved rectangle as the size to restore to.
        if (_settings[BoundsKey(layout)] is JsonObject m && (m["max"]?.GetValue<bool>() ?? false))
            WindowState = FormWindowState.Maximized;
    }

    private void CentreOn(Rectangle screen, bool slim, int width, int height)
    {
        // Leaves a 40-pixel margin. On a 1366x728 working area, the full layout gets 1320x688 at
        // (23, 20), and the slim layout gets 400x688 at x = 1366-400-24 = 942.
        width = Math.Min(width, screen.Width - 40);
        height = Math.Min(height, screen.Height - 40);
        Bounds = slim
            ? new Rectangle(screen.Right - width - 24, screen.Y + (screen.Height - height) / 2, width, height)
            : new Rectangle(screen.X + (screen.Width - width) / 2, screen.Y + (screen.Height - height) / 2, width, height);
    }

    private void KeepBounds(string layout)
    {
        // RestoreBounds is used when minimised or maximised, so the normal size is what gets
        // saved, and the max flag records the state separately.
        var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _settings[BoundsKey(layout)] = new JsonObject
        {
            ["x"] = r.X, ["y"] = r.Y, ["w"] = r.Width, ["h"] = r.Height,
            ["max"] = WindowState == FormWindowState.Maximized,
        };
    }

    private void OnClosing(object? _, FormClosingEventArgs e)
    {
        // Hiding to the tray applies only to a user close without Quit. Other close reasons, such
        // as Windows shutdown, fall through to a real exit.
        if ((_settings["closeToTray"]?.GetValue<bool>() ?? false) &&
            !_quitting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            _tray.Visible = true;
            Hide();
            return;
        }
        // A window already hidden to the tray does not overwrite its saved bounds.
        if (Visible)
        {
            KeepBounds(LayoutMode);
            SettingsStore.Save(_settings);
        }
        _tray.Visible = false;

        // Close remote-device and meeting windows before the app exits.
        foreach (var v in _remotes.Values.ToList()) v.Close();
        CloseMeetings();
        // A downloaded installer is launched on exit only when auto-update is on and installUpdate
        // has not already started it. Launch failures are ignored.
        if (!_pendingInstallerLaunched && AutoUpdate && _updater.ReadyInstaller is { } p)
        {
            try { Updater.Launch(p, false); } catch { }
        }
    }

    // ------------------------------------------------------------------ meetings

    private void StartMeet()
    {
        // Runs once, from InitAsync, after the interface has started loading.
        Protocol.Register();
        LiveRecordings.Recover();
        _sync = new RecordingSync(this);
        // The first sync comes after 20 seconds, then every 180 seconds, and it runs only while
        // AutoSaveRecordings is on.
        _syncTimer = new System.Windows.Forms.Timer { Interval = 20_000 };
        _syncTimer.Tick += async (_, _) =>
        {
            _syncTimer.Interval = 180_000;
            if (AutoSaveRecordings) await _sync.RunAsync();
        };
        _syncTimer.Start();
    }

    private void CloseMeetings()
    {
        // Iterates over a copy because each window's FormClosed handler removes it from the
        // dictionary.
        foreach (var m in _meetings.Values.ToList()) m.Close();
    }

    private void OpenPendingLink()
    {
        if (!_uiReady) return;
        try
        {
            // The file is deleted before its contents are parsed, so a bad entry is not retried.
            // Only the "url" query value is used, and only when it is a meeting link; any failure
            // is ignored.
            if (!File.Exists(AppPaths.PendingOpen)) return;
            var raw = File.ReadAllText(AppPaths.PendingOpen).Trim();
            File.Delete(AppPaths.PendingOpen);
            var url = System.Web.HttpUtility.ParseQueryString(new Uri(raw).Query)["url"];
            if (url != null && MeetWeb.IsMeeting(url))
                Post(new JsonObject { ["event"] = "openLink", ["url"] = url });
        }
        catch { }
    }

    /// <summary>
    /// Posts a bare event name with no payload.
    /// </summary>
    internal void Notify(string what) => Post(new JsonObject { ["event"] = what });

    private async Task<(bool handled, JsonNode? result)> HandleMeetOp(string op, JsonObject a)
    {
        switch (op)
        {
            case "meetInfo":
                // Marks the page ready and queues the pending-link check, so the link event
                // arrives after this reply.
                _uiReady = true;
                BeginInvoke(new Action(OpenPendingLink));
                return (true, new JsonObject
                {
                    ["meetServer"] = Product.Server,
                    ["folder"] = LocalRecordings.Folder,
                });

            case "joinMeeting":
                // The workspace id is optional and is passed as null when absent.
                await JoinMeeting(a["url"]?.ToString() ?? "", a["workspaceId"]?.GetValue<int?>());
                return (true, true);

            case "recordings":
                return (true, LocalRecordings.List());

            case "openRecording":
            {
                var p = LocalRecordings.PathOf(a["name"]?.ToString());
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true });
                return (true, true);
            }

            case "revealRecording":
            {
                var p = LocalRecordings.PathOf(a["name"]?.ToString());
                // /select opens Explorer with the file highlighted.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + p + "\"");
                return (true, true);
            }

            case "deleteRecording":
                LocalRecordings.Delete(a["name"]?.ToString());
                return (true, true);

            case "cleanupRecordings":
                // Removes recordings older than the given number of days, 30 by default, and
                // reports how many were removed.
                return (true, new JsonObject { ["removed"] = LocalRecordings.Cleanup(a["days"]?.GetValue<int>() ?? 30) });

            case "openRecordingsFolder":
                Directory.CreateDirectory(LocalRecordings.Folder);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + LocalRecordings.Folder + "\"");
                return (true, true);

            case "syncRecordings":
                return (true, new JsonObject
                {
                    ["copied"] = _sync == null ? 0 : await _sync.RunAsync(),
                });

            case "saveRecording":
            {
                // Both ids are required. The default file name is built from the recording id.
                var ws = a["workspaceId"]!.GetValue<int>();
                var id = a["id"]!.GetValue<int>();
                var saved = await RecordingSync.Fetch(
                    _api, ws, id,
                    a["name"]?.ToString() ?? $"RenbeLix recording {id}.webm",
                    a["title"]?.ToString());
                // Tells the page to refresh its recordings list.
                Notify("recordings");
                return (true, saved);
            }

            default:
                return (false, null);
        }
    }

    private async Task JoinMeeting(string url, int? workspaceId)
    {
        // A non-meeting URL throws, and the page receives the message as an error.
        if (!MeetWeb.IsMeeting(url))
            throw new InvalidOperationException("That isn't an RenbeLix meeting link.");
        var meeting = new Uri(url);
        var key = MeetWeb.MeetingKey(url);

        // Opening the same meeting twice brings its open window to the front instead.
        if (_meetings.TryGetValue(key, out var existing) && !existing.IsDisposed)
        {
            if (existing.WindowState == FormWindowState.Minimized)
                existing.WindowState = FormWindowState.Normal;
            existing.Activate();
            return;
        }

        // Opens the meeting URL directly unless a sign-in redirect is obtained below.
        var start = meeting.AbsoluteUri;

        if (_api.Token != null)
        {
            var body = new JsonObject
            {
                ["purpose"] = "connect",
                ["next_path"] = meeting.PathAndQuery,
            };
            if (workspaceId is int w) body["workspace_id"] = w;
            // Asks for a sign-in hop that returns to the meeting's path and query, with a
            // 20-second timeout.
            var r = await _api.SendAsync("POST", "/auth/sso/mint", body, 20);
            var redirect = (r.Data as JsonObject)?["redirect_url"]?.ToString();
            // Only our own server's address is followed.
            if (r.Error == null && redirect != null && MeetWeb.IsServer(redirect))
                start = redirect;
            // The same meeting may have been opened while this one waited for its sign-in.
            if (_meetings.TryGetValue(key, out existing) && !existing.IsDisposed) { existing.Activate(); return; }
        }

        // The window gets both the first address to load and the meeting's own address.
        var window = new MeetWindow(start, meeting.AbsoluteUri, this);
        _meetings[key] = window;
        window.FormClosed += (_, _) =>
        {
            _meetings.Remove(key);
            Post(new JsonObject { ["event"] = "meetingClosed" });
            // After a meeting closes, a sync runs about 8 seconds later on the form's thread, and
            // only while auto-save is on.
            if (AutoSaveRecordings && _sync != null)
                Task.Delay(8000)
                    .ContinueWith(_ => BeginInvoke(new Action(async () => await _sync.RunAsync())));
        };
        window.Show();
    }

    /// <summary>
    /// Shows and focuses the main window. Unlike BringToFrontFromOtherInstance, it leaves
    /// _startHidden alone, does not call BringToFront and does not check for a pending link.
    /// </summary>
    internal void ShowDashboard()
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }
}
