// Stand-in for the Lorvoria platform, used to run and test the OptaMeet desktop app locally.
// Run: dotnet run --project stubs/server --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), json)!;
var installer = Encoding.UTF8.GetBytes(seed.Update.Installer);
var secret = RandomNumberGenerator.GetBytes(32);
var challenges = new ConcurrentDictionary<string, Challenge>();
var sessions = new ConcurrentDictionary<string, string>(); // token -> email
var channels = new ConcurrentDictionary<string, Channel>(); // control key -> events

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

app.Use(async (ctx, next) =>
{
    try { await next(); }
    finally { Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} {ctx.Response.StatusCode}"); }
});

// Body-less errors (unknown route, unreadable body, ...) still get a {"detail"} body.
app.UseStatusCodePages(sc => sc.HttpContext.Response.WriteAsJsonAsync(new { Detail = ReasonPhrases.GetReasonPhrase(sc.HttpContext.Response.StatusCode) }));

app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path;
    var auth = ctx.Request.Headers.Authorization.ToString();
    if (auth.StartsWith("Bearer ") && sessions.TryGetValue(auth[7..], out var email))
        (ctx.Items["token"], ctx.Items["email"]) = (auth[7..], email);
    else if (path.StartsWithSegments("/api") && !new[] { "/api/control", "/api/auth/challenge", "/api/auth/login", "/api/auth/logout" }.Any(p => path.StartsWithSegments(p)))
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { Detail = "Your session has ended. Sign in again." });
        return;
    }
    await next();
});

app.MapGet("/api/auth/challenge", () =>
{
    foreach (var (old, c) in challenges)
        if (c.Expired) challenges.TryRemove(old, out _);
    var (id, nonce, difficulty) = (RandomHex(16), RandomHex(16), 12);
    challenges[id] = new Challenge(nonce, difficulty, DateTime.UtcNow);
    return Results.Json(new { ChallengeId = id, RequireCaptcha = true, nonce, difficulty, Sig = Sign(id, nonce, difficulty) });
});

app.MapPost("/api/auth/login", (LoginRequest req) =>
{
    if (!ChallengeSolved(req)) return Error(400, "The security check failed. Try again.");
    var user = seed.Users.FirstOrDefault(u => u.Email.Equals(req.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
    if (user is null || user.Password != req.Password) return Error(401, "Wrong email or password.");
    var token = RandomHex(32);
    sessions[token] = user.Email;
    return Results.Json(new { token, user.Email, MfaStage = "ok" });
});

app.MapPost("/api/auth/logout", (HttpContext ctx) =>
{
    if (ctx.Items["token"] is string token) sessions.TryRemove(token, out _);
    return Results.Json(new { Ok = true });
});

app.MapPost("/api/auth/sso/mint", (MintRequest req) => req.NextPath?.StartsWith('/') == true
    ? Results.Json(new { RedirectUrl = $"https://app.lorvoria.com/sso?code={RandomHex(16)}&next={Uri.EscapeDataString(req.NextPath)}" })
    : Error(400, "next_path must start with \"/\"."));

app.MapGet("/api/devices", (HttpContext ctx) =>
    Results.Json(new { Devices = seed.Users.First(u => u.Email == Caller(ctx)).Devices }));

app.MapGet("/api/recordings", (HttpContext ctx) => Results.Json(new
{
    Recordings = Owned(ctx).Select(r => new { r.Id, r.WorkspaceId, r.Title, r.Filename, Size = Encoding.UTF8.GetByteCount(r.Content) })
}));

app.MapGet("/api/workspaces/{ws}/recordings/{id}/download", (string ws, string id, HttpContext ctx) =>
    Owned(ctx).FirstOrDefault(r => $"{r.WorkspaceId}" == ws && $"{r.Id}" == id) is { } rec
        ? Results.File(Encoding.UTF8.GetBytes(rec.Content), "application/octet-stream", rec.Filename)
        : Error(404, "Recording not found."));

// Remote-control events: the app's control player long-polls these, authorised by the key alone.
app.MapGet("/api/control/{key}/events", async (string key, HttpContext ctx, long after = 0) =>
{
    var ch = channels.GetOrAdd(key, _ => new Channel());
    var timeout = Task.Delay(TimeSpan.FromSeconds(20), ctx.RequestAborted);
    while (true)
    {
        Task signal;
        lock (ch)
        {
            var fresh = ch.Events.Where(e => (long)e["seq"]! > after).ToList();
            if (fresh.Count > 0 || timeout.IsCompleted) return Results.Json(new { Events = fresh });
            signal = ch.Signal.Task;
        }
        await Task.WhenAny(signal, timeout);
        if (ctx.RequestAborted.IsCancellationRequested) return Results.Empty;
    }
});

app.MapPost("/api/control/{key}/events", (string key, JsonArray events) =>
{
    if (events.Any(e => e is not JsonObject)) return Error(400, "Send a JSON array of event objects.");
    var ch = channels.GetOrAdd(key, _ => new Channel());
    lock (ch)
    {
        foreach (var ev in events.OfType<JsonObject>().ToList())
        {
            ev["seq"] = ++ch.Seq;
            ch.Events.Add(ev);
        }
        ch.Signal.TrySetResult();
        ch.Signal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        return Results.Json(new { Ok = true, ch.Seq });
    }
});

app.MapGet("/downloads/optameet/latest.json", (HttpRequest req) => Results.Json(new
{
    seed.Update.Version,
    seed.Update.Notes,
    Url = $"{req.Scheme}://{req.Host}/downloads/optameet/OptaMeetSetup-{seed.Update.Version}.exe",
    Sha256 = Convert.ToHexStringLower(SHA256.HashData(installer)),
}));

app.MapGet($"/downloads/optameet/OptaMeetSetup-{seed.Update.Version}.exe", () =>
    Results.File(installer, "application/octet-stream", $"OptaMeetSetup-{seed.Update.Version}.exe"));

app.Run();

string RandomHex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
string Sign(string id, string nonce, int difficulty) =>
    Convert.ToHexStringLower(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes($"{id}:{nonce}:{difficulty}")));
IResult Error(int status, string detail) => Results.Json(new { detail }, statusCode: status);
string? Caller(HttpContext ctx) => ctx.Items["email"] as string;
IEnumerable<Recording> Owned(HttpContext ctx) =>
    seed.Recordings.Where(r => seed.Workspaces.Any(w => w.Id == r.WorkspaceId && w.Owner == Caller(ctx)));

bool ChallengeSolved(LoginRequest req)
{
    // Removing the challenge marks it used, whatever the outcome.
    if (req.ChallengeId is null || !challenges.TryRemove(req.ChallengeId, out var c)) return false;
    if (c.Expired || req.ChallengeCounter is not long counter || req.ChallengeNonce is not { } nonce) return false;
    if (req.ChallengeSig != Sign(req.ChallengeId, nonce, c.Difficulty) || nonce != c.Nonce) return false;
    var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{nonce}:{counter}"));
    var zeros = 0;
    foreach (var b in hash)
    {
        zeros += b == 0 ? 8 : BitOperations.LeadingZeroCount((uint)b) - 24;
        if (b != 0) break;
    }
    return zeros >= c.Difficulty;
}

record Seed(List<User> Users, List<Workspace> Workspaces, List<Recording> Recordings, Update Update);
record User(string Email, string Password, List<Device> Devices);
record Device(long Id, string Name, bool Online, string AccessCode);
record Workspace(long Id, string Owner);
record Recording(long Id, long WorkspaceId, string Title, string Filename, string Content);
record Update(string Version, string Notes, string Installer);
record LoginRequest(string? Email, string? Password, string? ChallengeId, string? ChallengeNonce, long? ChallengeCounter, string? ChallengeSig);
record MintRequest(string? Purpose, string? NextPath, long? WorkspaceId);
record Challenge(string Nonce, int Difficulty, DateTime Issued)
{
    public bool Expired => DateTime.UtcNow - Issued > TimeSpan.FromMinutes(5);
}
class Channel
{
    public long Seq;
    public List<JsonObject> Events = [];
    public TaskCompletionSource Signal = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
