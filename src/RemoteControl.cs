using System.Text.Json.Nodes;

namespace Lorvoria.Desktop;

/// <summary>
/// The monitor or window the meeting page shares, found from what the page reports about it
/// (kind, label, size and a 64×36 grey picture), so remote control plays only inside it.
/// </summary>
internal sealed class SharedTarget
{
    private readonly Rectangle _bounds; // a monitor's
    private readonly IntPtr _window;

    private SharedTarget(Rectangle bounds, IntPtr window)
    {
        _bounds = bounds;
        _window = window;
    }

    /// <summary>Where it is on the screen now: a window is looked up again each time, as it moves.</summary>
    public Rectangle Bounds => _window == IntPtr.Zero ? _bounds : Native.WindowRect(_window);

    /// <summary>Whether keys typed now reach it: the focused window is the shared one, or on the shared monitor.</summary>
    public bool HasFocus
    {
        get
        {
            try
            {
                var focused = Native.ForegroundWindow();
                return focused != IntPtr.Zero && (_window == IntPtr.Zero ? Screen.FromHandle(focused).Bounds == _bounds : focused == _window);
            }
            catch { return false; }
        }
    }

    public static SharedTarget? Find(string? kind, string? label, int w, int h, byte[]? thumb)
    {
        var candidates = kind switch
        {
            "monitor" => Screen.AllScreens.Select(s => new SharedTarget(s.Bounds, IntPtr.Zero)),
            "window" when OperatingSystem.IsWindows() => Native.TopLevelWindows()
                .Where(x => x.Title == label)
                .Select(x => new SharedTarget(Rectangle.Empty, x.Handle)),
            _ => Enumerable.Empty<SharedTarget>(),
        };
        var fitting = candidates.Where(c => Fits(c.Bounds.Size, w, h)).ToList();
        if (fitting.Count < 2 || thumb == null) return fitting.FirstOrDefault();
        return fitting.OrderBy(c => Difference(c.Picture(), thumb)).First();
    }

    /// <summary>The share keeps the shape of what it shows; its pixel size may differ with scaling.</summary>
    private static bool Fits(Size size, int w, int h) =>
        size.Width > 0 && size.Height > 0 && w > 0 && h > 0
        && Math.Abs((double)w / h - (double)size.Width / size.Height) < 0.02 * w / h;

    /// <summary>The point at fractions (0–1) of the target's width and height.</summary>
    public Point PointAt(double x, double y)
    {
        var b = Bounds;
        return new Point(
            b.X + (int)Math.Min(b.Width - 1, Math.Clamp(x, 0, 1) * b.Width),
            b.Y + (int)Math.Min(b.Height - 1, Math.Clamp(y, 0, 1) * b.Height));
    }

    /// <summary>The target as the page pictures it: 64×36 grey levels of a screen capture.</summary>
    private byte[]? Picture()
    {
        try
        {
            var b = Bounds;
            using var full = new Bitmap(b.Width, b.Height);
            using (var g = Graphics.FromImage(full)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
            using var small = new Bitmap(full, 64, 36);
            var gray = new byte[64 * 36];
            for (var i = 0; i < gray.Length; i++)
            {
                var c = small.GetPixel(i % 64, i / 64);
                gray[i] = (byte)Math.Round(c.R * 0.299 + c.G * 0.587 + c.B * 0.114);
            }
            return gray;
        }
        catch { return null; }
    }

    private static long Difference(byte[]? a, byte[] b) =>
        a == null ? long.MaxValue : a.Zip(b, (p, q) => (long)Math.Abs(p - q)).Sum();
}

/// <summary>
/// Remote control granted in a meeting: the remote person's pointer and keys, fetched from the
/// platform for this control key and played into the shared monitor or window only.
/// </summary>
internal sealed class ControlPlayer
{
    private readonly Func<SharedTarget?> _target;
    private readonly HttpClient _http = new() { BaseAddress = new Uri(ApiClient.Server), Timeout = TimeSpan.FromSeconds(40) };
    private readonly HashSet<string> _buttons = new();
    private readonly HashSet<ushort> _keys = new();
    private CancellationTokenSource? _stop;

    public ControlPlayer(string key, Func<SharedTarget?> target)
    {
        Key = key;
        _target = target;
    }

    public string Key { get; }

    /// <summary>The last event taken from the platform.</summary>
    internal long After { get; private set; }

    public void Start()
    {
        _stop = new CancellationTokenSource();
        var token = _stop.Token;
        _ = Task.Run(() => Loop(token));
    }

    public void Stop()
    {
        _stop?.Cancel();
        Reset();
    }

    /// <summary>Lets go of every button and key held down, as when the share changes.</summary>
    public void Reset()
    {
        lock (_keys)
        {
            foreach (var button in _buttons) Try(() => Native.SendMouse(ButtonFlag(button) << 1));
            foreach (var vk in _keys) Try(() => Native.SendKey(vk, '\0', Native.KeyUp));
            _buttons.Clear();
            _keys.Clear();
        }
    }

    private async Task Loop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var res = await _http.GetAsync($"/api/control/{Uri.EscapeDataString(Key)}/events?after={After}", token);
                res.EnsureSuccessStatusCode();
                var events = JsonNode.Parse(await res.Content.ReadAsStringAsync())?["events"] as JsonArray ?? new JsonArray();
                foreach (var e in events.OfType<JsonObject>())
                {
                    if (token.IsCancellationRequested) return;
                    Play(e);
                    After = Math.Max(After, e["seq"]?.GetValue<long>() ?? After);
                }
            }
            catch when (!token.IsCancellationRequested)
            {
                try { await Task.Delay(2000, token); } catch (OperationCanceledException) { }
            }
            catch (OperationCanceledException) { }
        }
    }

    private void Play(JsonObject e)
    {
        // Nothing shared, nothing played: control never reaches the rest of the desktop.
        var target = _target();
        if (target == null) return;
        var point = target.PointAt(e["x"]?.GetValue<double>() ?? 0, e["y"]?.GetValue<double>() ?? 0);
        var button = e["button"]?.ToString() ?? "left";
        var vk = (ushort)(e["vk"]?.GetValue<int>() ?? 0);
        var type = e["type"]?.ToString();
        lock (_keys)
        {
            // Pointer events play where they happened.
            if (type is "move" or "down" or "up" or "wheel") Try(() => Cursor.Position = point);
            switch (type)
            {
                case "down":
                    _buttons.Add(button);
                    Try(() => Native.SendMouse(ButtonFlag(button)));
                    break;
                case "up":
                    _buttons.Remove(button);
                    Try(() => Native.SendMouse(ButtonFlag(button) << 1));
                    break;
                case "wheel":
                    Try(() => Native.SendMouse(Native.Wheel, e["delta"]?.GetValue<int>() ?? 0));
                    break;
                case "key":
                    var down = e["down"]?.GetValue<bool>() ?? true;
                    // Keys reach the focused window: outside the shared one, only a key held down is let go of.
                    if (!target.HasFocus && (down || !_keys.Contains(vk))) break;
                    if (down) _keys.Add(vk); else _keys.Remove(vk);
                    Try(() => Native.SendKey(vk, '\0', down ? 0 : Native.KeyUp));
                    break;
                case "text":
                    if (!target.HasFocus) break;
                    foreach (var ch in e["text"]?.ToString() ?? "")
                    {
                        Try(() => Native.SendKey(0, ch, Native.Unicode));
                        Try(() => Native.SendKey(0, ch, Native.Unicode | Native.KeyUp));
                    }
                    break;
            }
        }
    }

    /// <summary>The button's down flag; its up flag is the next bit.</summary>
    private static uint ButtonFlag(string button) => button switch { "right" => 0x0008u, "middle" => 0x0020u, _ => 0x0002u };

    /// <summary>Where the system refuses input (or has no such call), the event is dropped and play goes on.</summary>
    private static void Try(Action input)
    {
        try { input(); } catch { }
    }
}
