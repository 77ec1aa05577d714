using System.Drawing;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Lorvoria.Desktop;

/// <summary>
/// The heart of the app: an embedded WebView2 inside a native window that wears Lorvoria's
/// dark chrome. Everything a browser normally shows (tab strip, address bar, bookmark bar,
/// download shelf) is simply not rendered — there is no browser UI to show.
///
/// What we inject per document:
///  • The session token, into localStorage — this is what logs the user in.
///  • `window.__lorvoriaDesktop` — lets the web app know it's the desktop host without
///    sniffing the user agent.
///  • window.close() → a native close. A viewer tab can close itself like a real app.
/// </summary>
internal sealed class ViewerForm : Form
{
    readonly WebView2 _web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Product.DarkBackground };
    readonly string? _url;
    readonly string _token, _email;
    readonly bool _dark;
    readonly string _baseTitle;
    FormWindowState _beforeFullScreen;
    TaskCompletionSource? _ready;

    static readonly Uri Server = new(Product.Server);

    public ViewerForm(string? url, string title, string token, string email, bool dark, bool maximize)
    {
        _url = url;
        _token = token;
        _email = email;
        _dark = dark;
        _baseTitle = title;
        Text = title;
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        BackColor = Product.DarkBackground;
        MinimumSize = new Size(640, 420);

        // Open at a comfortable size on the monitor the pointer is on.
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        // A 1366×728 working area gives 1306×668, and a 1920×1040 one gives 1440×900. MinimumSize
        // still applies on smaller screens.
        Size = new Size(Math.Min(1440, screen.Width - 60), Math.Min(900, screen.Height - 60));
        StartPosition = FormStartPosition.CenterScreen;
        if (maximize) WindowState = FormWindowState.Maximized;

        Controls.Add(_web);

        // The very instant the native window has a handle, hand it the dark title bar —
        // before it has any size or is shown.
        HandleCreated += (_, _) => Native.StyleTitleBar(Handle, true);
        Load += async (_, _) => await InitAsync();
    }

    /// <summary>Completes once the WebView is live and its pre-navigation hooks are set.</summary>
    public Task Ready => (_ready ??= new TaskCompletionSource()).Task;
    /// <summary>
    /// Null until InitAsync has awaited EnsureCoreWebView2Async.
    /// </summary>
    public CoreWebView2? Core => _web.CoreWebView2;

    async Task InitAsync()
    {
        var env = await WebHost.Environment;
        await _web.EnsureCoreWebView2Async(env);
        var core = _web.CoreWebView2;

        core.Settings.AreDevToolsEnabled = WebHost.DevTools;
        core.Settings.IsStatusBarEnabled = false;          // no corner link-preview tips
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false; // F5/F12/Ctrl+F belong to the page

        var origin = Server.GetLeftPart(UriPartial.Authority);
        // Js emits a quoted JSON string, so quotes or newlines in the token cannot end the literal
        // inside the script.
        var tokenJs = Js(_token);

        // Runs before every document; only our own origin gets the token and the desktop hooks.
        var script = $$"""
        (function () {
          try {
            if (location.origin !== {{Js(origin)}}) return;
            var t = {{tokenJs}};
            if (localStorage.getItem('awm_auth_token') !== t) {
              localStorage.setItem('awm_auth_token', t);
              localStorage.setItem('awm_auth_email', {{Js(_email)}});
            }
            window.__lorvoriaDesktop = true;
            if (window.top === window && window.chrome && window.chrome.webview) {
              window.close = function () { window.chrome.webview.postMessage({ lorvoriaDesktop: 'close' }); };
            }
          } catch (e) { }
        })();
        """;
        // Registered before the Navigate call at the end, so the first document already receives
        // the token.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(script);

        core.DocumentTitleChanged += (_, _) => UpdateTitle();
        core.WindowCloseRequested += (_, _) => Close();

        // Honour the page's own close request (window.close() on a real host window).
        core.WebMessageReceived += (_, e) =>
        {
            // Messages from other origins are dropped before parsing.
            if (!IsLorvoria(e.Source)) return;
            try
            {
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("lorvoriaDesktop", out var kind)
                    && kind.GetString() == "close")
                    BeginInvoke(new Action(Close));
            }
            catch (JsonException) { }
        };

        // The ONLY browser behaviour we keep: HTML5 full screen (a video playing full
        // screen) drives the native window to the screen.
        core.ContainsFullScreenElementChanged += (_, _) => SetFullScreen(core.ContainsFullScreenElement);

        // Navigation policy: stay inside the app's own host.
        // Anything else opens in the user's real browser — we are not a web browser.
        core.NavigationStarting += (_, e) =>
        {
            if (!IsLorvoria(e.Uri))
            {
                e.Cancel = true;
                Native.OpenExternal(e.Uri);
            }
        };

        // window.open happens for sign-in, exports, downloads, "open in new tab" links.
        // Each one the app allows gets a native window of its own.
        core.NewWindowRequested += OnNewWindow;

        // Grant microphone, notifications, clipboard reads, multiple downloads and window
        // management, and only for our own origin.
        core.PermissionRequested += (_, e) =>
        {
            // Other origins and other permission kinds leave State untouched, keeping WebView2's
            // default handling.
            if (!IsLorvoria(e.Uri)) return;
            if (e.PermissionKind is CoreWebView2PermissionKind.Microphone
                or CoreWebView2PermissionKind.Notifications
                or CoreWebView2PermissionKind.ClipboardRead
                or CoreWebView2PermissionKind.MultipleAutomaticDownloads
                or CoreWebView2PermissionKind.WindowManagement)
                e.State = CoreWebView2PermissionState.Allow;
        };

        (_ready ??= new TaskCompletionSource()).TrySetResult();
        // Ready completes first. Child windows pass a null URL and get their content through
        // NewWindow instead.
        if (_url is not null) core.Navigate(_url);
    }

    async void OnNewWindow(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Only Lorvoria URLs get a window at all; a foreign link goes to the user's browser.
        if (!IsLorvoria(e.Uri))
        {
            // Marking it handled without a NewWindow means no popup is created.
            e.Handled = true;
            Native.OpenExternal(e.Uri);
            return;
        }

        // The deferral keeps the request open across the await and is completed in finally even if
        // creating the child throws.
        var deferral = e.GetDeferral();
        try
        {
            var child = new ViewerForm(null, _baseTitle, _token, _email, _dark, false);
            child.Show();
            // Core stays null until the child's InitAsync finishes, so it cannot be assigned
            // earlier.
            await child.Ready;
            e.NewWindow = child.Core; // the popup renders in the new native window
            e.Handled = true;
        }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// about: is accepted so about:blank passes. For https only the host is compared, ignoring case
    /// and port.
    /// </summary>
    static bool IsLorvoria(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var u)
           && (u.Scheme == "about" || (u.Scheme == Uri.UriSchemeHttps && u.Host.Equals(Server.Host, StringComparison.OrdinalIgnoreCase)));

    void UpdateTitle()
    {
        var doc = _web.CoreWebView2?.DocumentTitle ?? "";
        // Falls back to the base title for an empty title, the bare brand name, or a title that
        // begins with a URL.
        Text = string.IsNullOrWhiteSpace(doc) || doc.Equals("Lorvoria", StringComparison.OrdinalIgnoreCase)
            || doc.StartsWith("http", StringComparison.OrdinalIgnoreCase) // quoting a URL in chat, "Details" readout, …
            ? _baseTitle
            : doc + " — Lorvoria Remote";
    }

    void SetFullScreen(bool on)
    {
        if (on)
        {
            _beforeFullScreen = WindowState;
            FormBorderStyle = FormBorderStyle.None;
            // Setting Maximized while already maximized changes nothing, so it passes through
            // Normal to re-maximise without a border.
            if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = _beforeFullScreen;
            // The dark title bar is applied again once the border is back.
            Native.StyleTitleBar(Handle, true);
        }
    }

    /// <summary>
    /// A JSON string literal is also a valid JavaScript string literal.
    /// </summary>
    static string Js(string s) => JsonSerializer.Serialize(s);
}
