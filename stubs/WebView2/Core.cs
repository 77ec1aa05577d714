// Stand-in for the Microsoft Edge WebView2 runtime (Microsoft.Web.WebView2.Core), which does not
// run on this machine. It renders nothing and runs no script: navigation, the app's own web
// resources, titles and the web message channel are kept as plain state; see WebView2.cs.
using System.IO;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All }
public enum CoreWebView2PermissionState { Default, Allow, Deny }
public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead, MultipleAutomaticDownloads, FileReadWrite, Autoplay, LocalFonts, MidiSystemExclusiveMessages, WindowManagement }

[Flags]
public enum CoreWebView2BrowsingDataKinds { Cookies = 1 << 5, AllDomStorage = 1 << 9 }

public sealed class CoreWebView2Environment
{
    public string? UserDataFolder { get; private set; }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
        => new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
}

public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Edg/131.0";
}

public sealed class CoreWebView2Profile
{
    public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds) => Task.CompletedTask;
}

public sealed class CoreWebView2Deferral { public void Complete() { } }

public sealed class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } = ""; }

public sealed class CoreWebView2WebResourceResponse
{
    public Stream? Content { get; set; }
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; } = "";
    public string Headers { get; set; } = "";
}

public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; internal set; } = new();
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool Handled { get; set; }
    public CoreWebView2? NewWindow { get; set; }
    public CoreWebView2Deferral GetDeferral() => new();
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; internal set; } = "";
    public string WebMessageAsJson { get; internal set; } = "";
}

public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public CoreWebView2PermissionKind PermissionKind { get; internal set; }
    public CoreWebView2PermissionState State { get; set; }
}

public sealed class CoreWebView2DownloadOperation
{
    public string Uri { get; internal set; } = "";
    public CoreWebView2DownloadState State { get; internal set; }
    public event EventHandler<object>? StateChanged;
    internal void SetState(CoreWebView2DownloadState state) { State = state; StateChanged?.Invoke(this, null!); }
}

public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    public CoreWebView2DownloadOperation DownloadOperation { get; internal set; } = new();
    public string ResultFilePath { get; set; } = "";
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
}

public sealed class CoreWebView2
{
    readonly Action<Action> _post;
    readonly List<string> _filters = new();
    readonly List<string> _scripts = new();

    internal CoreWebView2(CoreWebView2Environment environment, Action<Action> post)
    {
        Environment = environment;
        _post = post;
    }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Profile Profile { get; } = new();
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = "";
    public bool ContainsFullScreenElement => false;
    /// <summary>Scripts kept for every new document; the stand-in runs none of them.</summary>
    public IReadOnlyList<string> DocumentScripts => _scripts;
    /// <summary>Every message the app has posted to the page, oldest first.</summary>
    public List<string> Posted { get; } = new();

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<object>? DocumentTitleChanged;
    public event EventHandler<object>? WindowCloseRequested;
    public event EventHandler<object>? ContainsFullScreenElementChanged;
    internal event Action? Changed;

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) => _filters.Add(uri);

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        _scripts.Add(javaScript);
        return Task.FromResult(_scripts.Count.ToString());
    }

    /// <summary>Starts a navigation after the caller returns, as the real control does.</summary>
    public void Navigate(string uri) => _post(() => Load(uri));

    void Load(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        Source = uri;
        var title = uri;
        if (_filters.Any(f => Regex.IsMatch(uri, "^" + Regex.Escape(f).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase)))
        {
            var request = new CoreWebView2WebResourceRequestedEventArgs { Request = { Uri = uri } };
            WebResourceRequested?.Invoke(this, request);
            var status = request.Response?.StatusCode ?? 404;
            title = $"{status} {request.Response?.ReasonPhrase}";
            if (status == 200 && request.Response?.Content is { } content)
                using (var reader = new StreamReader(content))
                {
                    var match = Regex.Match(reader.ReadToEnd(), "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    title = match.Success ? match.Groups[1].Value.Trim() : uri;
                }
        }
        DocumentTitle = title;
        Changed?.Invoke();
        DocumentTitleChanged?.Invoke(this, null!);
    }

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        Posted.Add(webMessageAsJson);
        Changed?.Invoke();
    }

    /// <summary>The page's side of the message channel: the current document posts a message.</summary>
    public void PostFromPage(string json) =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = json });

    /// <summary>The page starts a download of these bytes; the file is written where the app says.</summary>
    public void DownloadFromPage(string uri, string suggestedPath, byte[] content)
    {
        var e = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = { Uri = uri }, ResultFilePath = suggestedPath };
        DownloadStarting?.Invoke(this, e);
        if (e.Cancel) { e.DownloadOperation.SetState(CoreWebView2DownloadState.Interrupted); return; }
        File.WriteAllBytes(e.ResultFilePath, content);
        e.DownloadOperation.SetState(CoreWebView2DownloadState.Completed);
    }
}
