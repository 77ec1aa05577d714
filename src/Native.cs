using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Lorvoria.Desktop;

/// <summary>What the app asks of Windows itself.</summary>
internal static class Native
{
    /// <summary>A dark or light caption to match the page. Does nothing where DWM isn't there.</summary>
    public static void StyleTitleBar(IntPtr hwnd, bool dark)
    {
        if (!OperatingSystem.IsWindows()) return;
        var on = dark ? 1 : 0;
        try { DwmSetWindowAttribute(hwnd, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref on, sizeof(int)); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }

    /// <summary>A web or mail link, in the user's browser or mail app.</summary>
    public static void OpenExternal(string url) => MeetWeb.OpenOutside(url);

    /// <summary>A page of the Lorvoria web app (a path, or an address on its host) in the browser.</summary>
    public static void OpenSite(string url)
    {
        var address = url.StartsWith("/") && !url.StartsWith("//") ? Product.Server + url : url;
        if (!MeetWeb.IsServer(address)) throw new InvalidOperationException("That isn't a Lorvoria page.");
        MeetWeb.OpenOutside(address);
    }

    public static bool SystemUsesDarkTheme()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
    }

    // ------------------------------------------------------------------ remote control

    /// <summary>The visible, titled top-level windows.</summary>
    public static List<(IntPtr Handle, string Title)> TopLevelWindows()
    {
        var list = new List<(IntPtr, string)>();
        EnumWindows((hwnd, _) =>
        {
            var title = new StringBuilder(512);
            if (IsWindowVisible(hwnd) && GetWindowText(hwnd, title, title.Capacity) > 0) list.Add((hwnd, title.ToString()));
            return true;
        }, IntPtr.Zero);
        return list;
    }

    public static Rectangle WindowRect(IntPtr hwnd) =>
        GetWindowRect(hwnd, out var r) ? Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom) : Rectangle.Empty;

    /// <summary>The window the user is working in, which gets the keyboard's input.</summary>
    public static IntPtr ForegroundWindow() => GetForegroundWindow();

    public const uint KeyUp = 0x0002, Unicode = 0x0004, Wheel = 0x0800;

    /// <summary>A mouse button or wheel event at the pointer.</summary>
    public static void SendMouse(uint flags, int data = 0) =>
        Send(new Input { Type = 0, Union = { Mouse = { Flags = flags, Data = data } } });

    /// <summary>A key by virtual-key code, or a character with <see cref="Unicode"/>.</summary>
    public static void SendKey(ushort vk, char ch, uint flags) =>
        Send(new Input { Type = 1, Union = { Key = { Vk = vk, Scan = ch, Flags = flags } } });

    static void Send(Input input)
    {
        if (SendInput(1, new[] { input }, Marshal.SizeOf<Input>()) != 1) throw new InvalidOperationException("Input was blocked.");
    }

    struct Input { public uint Type; public InputUnion Union; }
    [StructLayout(LayoutKind.Explicit)] struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyInput Key; }
    struct MouseInput { public int X, Y, Data; public uint Flags, Time; public IntPtr Extra; }
    struct KeyInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr Extra; }
    struct Rect { public int Left, Top, Right, Bottom; }
    delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    [DllImport("user32.dll")] static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);
}
