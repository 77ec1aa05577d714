namespace Lorvoria.Desktop.Tests;

/// <summary>Recordings on this PC, and the server's copied to it.</summary>
public class RecordingTests
{
    public RecordingTests() => Ui.Clean();

    [Fact]
    public void SyncCopiesNewServerRecordingsOnce()
    {
        var page = Page.Open();
        Assert.Equal(0, page.Call("syncRecordings")!["copied"]!.GetValue<int>()); // signed out
        page.SignIn();
        Assert.Equal(2, page.Call("syncRecordings")!["copied"]!.GetValue<int>());
        page.WaitEvent("recordings");
        Assert.Equal(new[] { "Client demo", "Weekly sync" }, page.Call("recordings")!.AsArray().Select(r => r!["title"]!.ToString()).OrderBy(t => t));

        page.Call("deleteRecording", new { name = "Weekly sync.webm" });
        Assert.Equal(0, page.Call("syncRecordings")!["copied"]!.GetValue<int>());
        Assert.Single(Directory.GetFiles(LocalRecordings.Folder));
    }

    [Fact]
    public void SavingOneKeepsAnotherCopyUnderAFreeName()
    {
        var page = Page.Open().SignIn();
        var args = new { workspaceId = 7, id = 101, name = "Weekly sync.webm", title = "Weekly sync" };
        Assert.Equal("Weekly sync.webm", page.Call("saveRecording", args)!["name"]!.ToString());
        Assert.Equal("Weekly sync (2).webm", page.Call("saveRecording", args)!["name"]!.ToString());
        Assert.Equal("Stand-in bytes of the Weekly sync recording.", File.ReadAllText(Path.Combine(LocalRecordings.Folder, "Weekly sync (2).webm")));
        Assert.Equal("Download failed (404).", page.Error("saveRecording", new { workspaceId = 7, id = 999 }));
    }

    [Fact]
    public void DeleteAndCleanUpStayInsideTheFolder()
    {
        var page = Page.Open();
        Directory.CreateDirectory(LocalRecordings.Folder);
        AppPaths.Ensure();
        foreach (var (name, age) in new[] { ("old.webm", 40), ("new.webm", 1), ("keep.webm", 0) })
        {
            var path = Path.Combine(LocalRecordings.Folder, name);
            File.WriteAllText(path, name);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-age));
        }
        File.WriteAllText(Path.Combine(AppPaths.Root, "outside.webm"), "");

        Assert.Equal("That recording isn't on this PC any more.", page.Error("deleteRecording", new { name = "../../.local/share/Lorvoria/OptaMeet/outside.webm" }));
        Assert.True(File.Exists(Path.Combine(AppPaths.Root, "outside.webm")));
        Assert.Equal(1, page.Call("cleanupRecordings", new { days = 30 })!["removed"]!.GetValue<int>());
        page.Call("deleteRecording", new { name = "new.webm" });
        Assert.Equal(new[] { "keep.webm" }, page.Call("recordings")!.AsArray().Select(r => r!["name"]!.ToString()));
        Assert.Equal(1, page.Call("cleanupRecordings", new { days = 0 })!["removed"]!.GetValue<int>());
    }
}
