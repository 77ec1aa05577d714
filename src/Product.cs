namespace Lorvoria.Desktop;

internal static class Product
{
    /// <summary>The web app: meetings, the remote viewer and the account pages.</summary>
    public const string Server = "https://app.lorvoria.com";

    public static string Manifest =>
        Environment.GetEnvironmentVariable("LORVORIA_UPDATES") ?? "https://downloads.vendor.example/optameet/latest.json";

    public static readonly Color DarkBackground = Color.FromArgb(7, 11, 20);
}

/// <summary>The app's own data folder for this user.</summary>
internal static class AppPaths
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvoria", "OptaMeet");

    public static string WebData => Path.Combine(Root, "WebView2");

    /// <summary>An optameet: link a launch was given, until the dashboard opens it.</summary>
    public static string PendingOpen => Path.Combine(Root, "pending-open.txt");

    public static void Ensure() => Directory.CreateDirectory(Root);
}
