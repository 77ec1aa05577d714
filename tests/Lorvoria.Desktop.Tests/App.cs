using System.Net.Http;
using Lorvoria.Desktop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorvoria.Desktop.Tests;

/// <summary>
/// The app as a user has it: windows on one UI thread, the dashboard driven from the page's side
/// of the WebView2 stand-in, the platform stand-in at LORVORIA_API. HOME is a fresh folder (tests/run.sh).
/// </summary>
static class Ui
{
    static readonly Form Anchor = Start();

    static Form Start()
    {
        Form? anchor = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            anchor = new Form();
            _ = anchor.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return anchor!;
    }

    public static T Run<T>(Func<T> f) => (T)Anchor.Invoke(f);
    public static void Run(Action a) => Anchor.Invoke(a);

    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Timed out waiting.");
            Thread.Sleep(50);
        }
    }

    public static T[] Windows<T>() where T : Form => Run(() => Application.OpenForms.OfType<T>().ToArray());

    public static CoreWebView2 Core(Form form) =>
        Run(() => form.Controls.OfType<WebView2>().Single().CoreWebView2) ?? throw new InvalidOperationException("No page yet.");

    /// <summary>Starts every test with no data, settings, recordings or remembered sign-in.</summary>
    public static void Clean()
    {
        foreach (var form in Run(() => Application.OpenForms.OfType<Form>().Where(f => f != Anchor).ToArray()))
            Run(form.Dispose);
        foreach (var dir in new[] { AppPaths.Root, LocalRecordings.Folder })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }
}

/// <summary>The dashboard page of one main window.</summary>
sealed class Page
{
    public const string Ana = "ana@example.com", AnaPassword = "correct-horse-1";
    int _id;
    public MainForm Main { get; }
    public CoreWebView2 Core { get; }

    Page(MainForm main)
    {
        Main = main;
        Ui.WaitFor(() => Ui.Run(() => main.Controls.OfType<WebView2>().Single().CoreWebView2?.DocumentTitle) == "RenbeLix");
        Core = Ui.Core(main);
    }

    public static Page Open(MainForm? made = null) => new(Ui.Run(() =>
    {
        var main = made ?? new MainForm(false);
        main.Show();
        return main;
    }));

    public List<JsonObject> Posted => Ui.Run(() => Core.Posted.Select(p => JsonNode.Parse(p)!.AsObject()).ToList());

    public JsonObject Send(string op, object? args = null)
    {
        var id = Interlocked.Increment(ref _id) + 1000;
        var message = new JsonObject { ["id"] = id, ["op"] = op, ["args"] = args == null ? null : JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(args)) };
        Ui.Run(() => Core.PostFromPage(message.ToJsonString()));
        JsonObject? reply = null;
        Ui.WaitFor(() => (reply = Posted.LastOrDefault(p => p["id"]?.GetValue<int>() == id)) != null, 60);
        return reply!;
    }

    public JsonNode? Call(string op, object? args = null)
    {
        var reply = Send(op, args);
        Assert.Null(reply["error"]);
        return reply["result"];
    }

    public string? Error(string op, object? args = null) => Send(op, args)["error"]?.ToString();

    public JsonObject WaitEvent(string name, Func<JsonObject, bool>? match = null)
    {
        JsonObject? found = null;
        Ui.WaitFor(() => (found = Posted.FirstOrDefault(p => p["event"]?.ToString() == name && (match?.Invoke(p) ?? true))) != null);
        return found!;
    }

    public Page SignIn(string email = Ana, string password = AnaPassword, bool remember = true)
    {
        Assert.Null(Call("login", new { email, password, remember })!["error"]);
        return this;
    }
}
