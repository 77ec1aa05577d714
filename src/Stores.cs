using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Lorvoria.Desktop;

/// <summary>A remembered sign-in. The token is kept encrypted for the current Windows user.</summary>
internal static class SessionStore
{
    public sealed record Session(string Token, string Email);

    static string FilePath => Path.Combine(AppPaths.Root, "session.json");

    public static Session? Load()
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(FilePath)) is not JsonObject o) return null;
            var token = ProtectedData.Unprotect(Convert.FromBase64String(o["token"]!.ToString()), null, DataProtectionScope.CurrentUser);
            return new Session(Encoding.UTF8.GetString(token), o["email"]!.ToString());
        }
        catch { return null; }
    }

    public static void Save(string token, string email)
    {
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
        AppPaths.Ensure();
        File.WriteAllText(FilePath, new JsonObject { ["token"] = Convert.ToBase64String(data), ["email"] = email }.ToJsonString());
    }

    public static void Clear()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}

/// <summary>The dashboard's settings, and starting with Windows.</summary>
internal static class SettingsStore
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "OptaMeet";

    static string FilePath => Path.Combine(AppPaths.Root, "settings.json");

    public static JsonObject Load()
    {
        try { return JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    public static void Save(JsonObject settings)
    {
        AppPaths.Ensure();
        File.WriteAllText(FilePath, settings.ToJsonString());
    }

    /// <summary>Starts the app in the tray when the user signs in to Windows.</summary>
    public static bool LaunchAtSignIn
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) != null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue(RunValue, $"\"{Application.ExecutablePath}\" --hidden");
            else key.DeleteValue(RunValue, false);
        }
    }
}
