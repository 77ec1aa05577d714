using System.Net;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Lorvoria.Desktop
{
/// <summary>Lorvoria desktop calls only the platform's HTTPS API (bearer tokens).</summary>
sealed class ApiClient
{
    public static string Server => Environment.GetEnvironmentVariable("LORVORIA_API") ?? "https://app.collabhub.example";
    public static readonly string Version = typeof(ApiClient).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    readonly HttpClient _http;
    public string? Token { get; private set; }
    public string? Email { get; private set; }
    public bool FullySignedIn { get; private set; }
    public event Action? SessionChanged;

    public ApiClient()
    {
        _http = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.All,
            UseCookies = false,
        })
        {
            BaseAddress = new Uri(Server),
            Timeout = TimeSpan.FromSeconds(130),
        };
        _remember = true;
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("OptaMeetDesktop", Version));
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("(Windows)"));
        _http.DefaultRequestHeaders.Add("X-Lorvoria-Client", "optameet-desktop");

        var saved = SessionStore.Load();
        if (saved != null) { Token = saved.Token; Email = saved.Email; FullySignedIn = true; }
    }

    public record Result(int Status, JsonNode? Data, string? Error);

    public async Task<Result> SendAsync(string method, string path, JsonNode? body, int timeoutSec = 30)
    {
        if (!path.StartsWith('/') || path.StartsWith("//") || path.Contains("://") || path.Contains(".."))
            return new Result(0, null, "Invalid path");
        using var req = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), "/api" + path);
        if (!string.IsNullOrEmpty(Token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Clamp(timeoutSec, 5, 125)));
        HttpResponseMessage res;
        try
        {
            res = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new Result(0, null, "Lorvoria took too long to answer. Check your connection and try again.");
        }
        catch (HttpRequestException)
        {
            return new Result(0, null, "Can't reach Lorvoria. Check your internet connection.");
        }
        using (res)
        {
        var raw = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonNode? json = null;
        try { json = string.IsNullOrWhiteSpace(raw) ? null : JsonNode.Parse(raw); } catch { /* non-JSON */ }
        int status = (int)res.StatusCode;
        if (status >= 400)
        {
            var detail = json?["detail"];
            var error = detail is JsonValue v ? v.ToString()
                : detail != null ? detail.ToJsonString()
                : status == 429 ? "Too many requests. Wait a moment and try again."
                : status >= 500 ? "Lorvoria had a problem handling that request. Try again shortly."
                : $"Request failed ({status})";
            if (status == 401 && !path.StartsWith("/auth/login")) SignOutLocal();
            return new Result(status, json, error);
        }
        if (path.StartsWith("/auth/") && json is JsonObject jo) AdoptSession(jo);
        return new Result(status, json, null);
        }
    }

    /// <summary>Stream a file to disk via the API — authenticated.</summary>
    public async Task DownloadAsync(string path, string destination)
    {
        if (!path.StartsWith('/') || path.StartsWith("//") || path.Contains("://") || path.Contains(".."))
            throw new InvalidOperationException("Invalid path");
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api" + path);
        if (!string.IsNullOrEmpty(Token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        using var cts = new CancellationTokenSource(TimeSpan.FromHours(2));
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException($"Download failed ({(int)res.StatusCode}).");
        var part = destination + ".part";
        using (var src = await res.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false))
        using (var dst = File.Create(part)) await src.CopyToAsync(dst, cts.Token).ConfigureAwait(false);
        File.Move(part, destination, overwrite: true);
    }

    public async Task<Result> LoginAsync(string email, string password, bool remember)
    {
        _remember = remember;
        Token = null; FullySignedIn = false;
        var ch = await SendAsync("GET", "/auth/challenge?purpose=login&email=" + Uri.EscapeDataString(email), null);
        if (ch.Error != null) return ch;
        var payload = new JsonObject { ["email"] = email, ["password"] = password };
        var chObj = ch.Data as JsonObject;
        var id = chObj?["challenge_id"]?.ToString() ?? "";
        if ((chObj?["require_captcha"]?.GetValue<bool>() ?? false) && id.Length > 0)
        {
            var nonce = chObj["nonce"]!.ToString();
            int difficulty = chObj["difficulty"]!.GetValue<int>();
            long counter = await Task.Run(() => SolveProofOfWork(nonce, difficulty));
            if (counter < 0) return new Result(0, null, "Couldn't complete the security check. Try again.");
            payload["challenge_id"] = id; payload["challenge_nonce"] = nonce;
            payload["challenge_counter"] = counter; payload["challenge_sig"] = chObj["sig"]!.ToString();
        }
        // Give the login call more room.
        return await SendAsync("POST", "/auth/login", payload, 45);
    }

    /// <summary>SHA-256(nonce:counter) must have at least <paramref name="difficulty"/> leading zero bits.</summary>
    internal static long SolveProofOfWork(string nonce, int difficulty)
    {
        Span<byte> hash = stackalloc byte[32];
        for (long counter = 0; counter <= 50_000_000; counter++)
        {
            SHA256.HashData(Encoding.UTF8.GetBytes($"{nonce}:{counter}"), hash);
            if (LeadingZeroBits(hash) >= difficulty) return counter;
        }
        return -1;
    }

    private static int LeadingZeroBits(ReadOnlySpan<byte> hash)
    {
        var bits = 0;
        foreach (var b in hash)
        {
            if (b == 0) { bits += 8; continue; }
            return bits + System.Numerics.BitOperations.LeadingZeroCount((uint)b) - 24;
        }
        return bits;
    }

    bool _remember;
    void AdoptSession(JsonObject o)
    {
        if (o["token"] is not JsonValue tv) return;
        var t = tv.ToString();
        if (t is not { Length: > 20 }) return;
        Token = t;
        Email = o["email"]?.ToString() ?? Email;
        FullySignedIn = (o["mfa_stage"]?.ToString() ?? "ok") == "ok";
        if (FullySignedIn && _remember && Email != null) SessionStore.Save(t, Email);
        SessionChanged?.Invoke();
    }

    public async Task SignOutAsync()
    {
        if (Token != null) { try { await SendAsync("POST", "/auth/logout", new JsonObject(), 10); } catch { } }
        SignOutLocal();
    }

    void SignOutLocal()
    {
        var was = Token != null;
        Token = null; FullySignedIn = false;
        SessionStore.Clear();
        if (was) SessionChanged?.Invoke();
    }
}

}

static class ApplicationConfiguration
{
    /// <summary>Use per-monitor V2 DPI awareness before any window handles exist.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}

namespace Lorvoria.Desktop
{
static class Program
{
    static string PipeName => "OptaMeet-" + Environment.UserName;

    /// <summary>
    /// One app per user: a second launch hands over its <c>optameet:</c> link through the
    /// pending file, tells the running app to come forward, and exits.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        AppPaths.Ensure();
        var link = args.FirstOrDefault(a => a.StartsWith("optameet:", StringComparison.OrdinalIgnoreCase));
        if (link != null) File.WriteAllText(AppPaths.PendingOpen, link);
        if (TellRunningInstance()) return;
        if (new Updater().PendingAtStartup() is { } installer && (SettingsStore.Load()["autoUpdate"]?.GetValue<bool>() ?? true))
        {
            Updater.Launch(installer, true);
            return;
        }

        ApplicationConfiguration.Initialize();
        var main = new MainForm(args.Contains("--hidden"));
        ListenForOtherInstances(main);
        Application.Run(main);
    }

    static bool TellRunningInstance()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(500);
            pipe.WriteByte(1);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException) { return false; }
    }

    internal static void ListenForOtherInstances(MainForm main)
    {
        var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
        // A second launch can come while this app is still starting: its window is waited for.
        var ready = new ManualResetEventSlim();
        main.HandleCreated += (_, _) => ready.Set();
        if (main.IsHandleCreated) ready.Set();
        new Thread(() =>
        {
            while (true)
            {
                pipe.WaitForConnection();
                pipe.ReadByte();
                pipe.Disconnect();
                ready.Wait();
                main.BeginInvoke(new Action(main.BringToFrontFromOtherInstance));
            }
        }) { IsBackground = true }.Start();
    }
}
}
