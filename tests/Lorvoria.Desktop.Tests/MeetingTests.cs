using System.Net.Http;
using Microsoft.Web.WebView2.Core;

namespace Lorvoria.Desktop.Tests;

/// <summary>Meetings in their own window: the sign-in hand-over, recordings written here, downloads, control.</summary>
public class MeetingTests
{
    const string Meeting = "https://app.lorvoria.com/m/abc";

    public MeetingTests() => Ui.Clean();

    static CoreWebView2 Join(Page page)
    {
        page.Call("joinMeeting", new { url = Meeting });
        var window = Assert.Single(Ui.Windows<MeetWindow>());
        CoreWebView2? core = null;
        Ui.WaitFor(() => (core = Ui.Run(() => window.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single().CoreWebView2)) != null
            && Ui.Run(() => core.Source).StartsWith("https://app.lorvoria.com/"));
        return core!;
    }

    static void FromMeeting(CoreWebView2 core, object message) =>
        Ui.Run(() => core.PostFromPage(System.Text.Json.JsonSerializer.Serialize(message)));

    [Fact]
    public void JoiningHandsTheSignInOverAndOpensOneWindowPerMeeting()
    {
        var page = Page.Open().SignIn();
        // Twice at once: the second join comes while the first waits for its sign-in hand-over.
        var twice = Enumerable.Range(1, 2).Select(id => new JsonObject { ["id"] = id, ["op"] = "joinMeeting", ["args"] = new JsonObject { ["url"] = Meeting } }.ToJsonString()).ToList();
        Ui.Run(() => twice.ForEach(page.Core.PostFromPage));
        Ui.WaitFor(() => page.Posted.Count(p => p["id"]?.GetValue<int>() is 1 or 2) == 2);
        var core = Join(page);
        Assert.StartsWith("https://app.lorvoria.com/sso?code=", Ui.Run(() => core.Source));
        Assert.Contains("next=%2Fm%2Fabc", Ui.Run(() => core.Source));

        page.Call("joinMeeting", new { url = Meeting });
        Assert.Single(Ui.Windows<MeetWindow>());
        Assert.Equal("That isn't an RenbeLix meeting link.", page.Error("joinMeeting", new { url = "https://elsewhere.example/m/abc" }));

        Ui.Run(Ui.Windows<MeetWindow>()[0].Close);
        page.WaitEvent("meetingClosed");
    }

    [Fact]
    public void RecordingIsWrittenInOrderAndAnEmptyOneLeavesNothing()
    {
        var page = Page.Open();
        var core = Join(page);
        FromMeeting(core, new { op = "recStart", id = 1L, type = "video/webm", title = "Planning" });
        FromMeeting(core, new { op = "recChunk", id = 1L, offset = 5L, data = Convert.ToBase64String("world"u8.ToArray()) });
        FromMeeting(core, new { op = "recChunk", id = 1L, offset = 0L, data = Convert.ToBase64String("hello"u8.ToArray()) });
        FromMeeting(core, new { op = "recFinish", id = 1L });
        FromMeeting(core, new { op = "recStart", id = 2L, type = "video/webm", title = "Empty" });
        FromMeeting(core, new { op = "recFinish", id = 2L });

        var saved = Assert.Single(Directory.GetFiles(LocalRecordings.Folder));
        Assert.Equal("helloworld", File.ReadAllText(saved));
        var listed = Assert.Single(page.Call("recordings")!.AsArray())!;
        Assert.Equal("Planning", listed["title"]!.ToString());
        Assert.Equal("app", listed["source"]!.ToString());
    }

    [Fact]
    public void RecordingLeftByACrashIsRecoveredAtTheNextStart()
    {
        Directory.CreateDirectory(LocalRecordings.Folder);
        File.WriteAllText(Path.Combine(LocalRecordings.Folder, "Standup.webm.recording"), "partial");
        var page = Page.Open();
        var listed = Assert.Single(page.Call("recordings")!.AsArray())!;
        Assert.Equal("Standup.webm", listed["name"]!.ToString());
        Assert.Equal("Standup (recovered)", listed["title"]!.ToString());
    }

    [Fact]
    public void MeetingDownloadsKeepRecordingsCancelTheControlInstallerAndLeaveTheRest()
    {
        var page = Page.Open();
        var core = Join(page);
        var downloads = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        Ui.Run(() => core.DownloadFromPage("blob:https://app.lorvoria.com/1", Path.Combine(downloads, "Planning captions.txt"), "hi"u8.ToArray()));
        Ui.Run(() => core.DownloadFromPage("https://app.lorvoria.com/get/OptaMeet Control Setup.exe", Path.Combine(downloads, "OptaMeet Control Setup.exe"), new byte[1]));
        Ui.Run(() => core.DownloadFromPage("https://app.lorvoria.com/files/agenda.pdf", Path.Combine(downloads, "agenda.pdf"), new byte[1]));

        Assert.Equal("Planning captions.txt", Path.GetFileName(Assert.Single(Directory.GetFiles(LocalRecordings.Folder))));
        page.WaitEvent("recordings");
        Assert.Equal("transcript", Assert.Single(page.Call("recordings")!.AsArray())!["kind"]!.ToString());
        Assert.Equal(new[] { "agenda.pdf" }, Directory.GetFiles(downloads).Select(Path.GetFileName));
    }

    [Fact]
    public void ControlIsPlayedIntoTheSharedMonitorOnly()
    {
        var screen = Screen.PrimaryScreen!.Bounds;
        Assert.Null(SharedTarget.Find("monitor", "screen:0", screen.Width, screen.Width, null));
        Assert.Null(SharedTarget.Find("window", "Notes", screen.Width, screen.Height, null));
        var monitor = SharedTarget.Find("monitor", "screen:0", screen.Width, screen.Height, null)!;
        Assert.Equal(screen, monitor.Bounds);

        SharedTarget? shared = null;
        var key = "key" + Guid.NewGuid().ToString("N");
        var player = new ControlPlayer(key, () => shared);
        player.Start();
        using var http = new HttpClient { BaseAddress = new Uri(ApiClient.Server) };
        void Remote(double x, double y) => http.PostAsync($"/api/control/{key}/events",
            new StringContent($"[{{\"type\":\"move\",\"x\":{x},\"y\":{y}}}]", System.Text.Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

        Ui.Run(() => Cursor.Position = new Point(3, 3));
        Remote(0.25, 0.25);
        Ui.WaitFor(() => player.After == 1);
        Assert.Equal(new Point(3, 3), Ui.Run(() => Cursor.Position));

        shared = monitor;
        Remote(0.5, 0.5);
        Ui.WaitFor(() => player.After == 2);
        Assert.Equal(new Point(screen.X + screen.Width / 2, screen.Y + screen.Height / 2), Ui.Run(() => Cursor.Position));
        player.Stop();

        // In a meeting, a share that ends before the app has found it leaves nothing to play into.
        var core = Join(Page.Open());
        key = "key" + Guid.NewGuid().ToString("N");
        FromMeeting(core, new { op = "control", key });
        Ui.Run(() =>
        {
            FromMeeting(core, new { op = "shareStarted", kind = "monitor", label = "screen:0", w = screen.Width, h = screen.Height });
            FromMeeting(core, new { op = "shareEnded" });
        });
        Thread.Sleep(500);
        var meetingPlayer = (ControlPlayer)typeof(MeetWindow).GetField("_control", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(Assert.Single(Ui.Windows<MeetWindow>()))!;
        Remote(0.25, 0.25);
        Ui.WaitFor(() => meetingPlayer.After == 1);
        Assert.Equal(new Point(screen.X + screen.Width / 2, screen.Y + screen.Height / 2), Ui.Run(() => Cursor.Position));
    }
}
