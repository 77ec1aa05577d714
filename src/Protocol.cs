using Microsoft.Win32;

namespace Lorvoria.Desktop;

/// <summary>optameet: links open this app, for the current user.</summary>
internal static class Protocol
{
    public static void Register()
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\optameet");
        key.SetValue("", "URL:OptaMeet link");
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{Application.ExecutablePath}\" \"%1\"");
    }
}
