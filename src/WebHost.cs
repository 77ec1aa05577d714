using Microsoft.Web.WebView2.Core;

namespace Lorvoria.Desktop;

/// <summary>
/// One WebView2 environment for the whole process, keeping its browser data in the app's
/// own data folder.
/// </summary>
internal static class WebHost
{
    static Task<CoreWebView2Environment>? _env;

    /// <summary>Created on first use and shared by every window.</summary>
    public static Task<CoreWebView2Environment> Environment =>
        _env ??= CoreWebView2Environment.CreateAsync(browserExecutableFolder: null, userDataFolder: AppPaths.WebData);

    public static bool DevTools => System.Environment.GetEnvironmentVariable("LORVORIA_DEVTOOLS") == "1";
}
