namespace Lorvoria.Desktop.Tests;

/// <summary>Updates, and copying to the clipboard.</summary>
public class UpdateTests
{
    public UpdateTests() => Ui.Clean();

    [Fact]
    public void NewerVersionIsAvailableButAnInstallerOffLorvoriasHostIsRefused()
    {
        var page = Page.Open();
        var status = page.Call("checkUpdate")!;
        Assert.True(status["available"]!.GetValue<bool>());
        Assert.Equal("1.1.0", status["latest"]!.ToString());

        Assert.Equal("The update link isn't an Lorvoria address.", page.Error("installUpdate"));
        Assert.False(page.Call("updateStatus")!["ready"]!.GetValue<bool>());
        Assert.True(Ui.Run(() => page.Main.Visible)); // nothing launched, the app stays

        var manifest = Environment.GetEnvironmentVariable("LORVORIA_UPDATES");
        Environment.SetEnvironmentVariable("LORVORIA_UPDATES", "http://127.0.0.1:9/latest.json"); // offline
        try { Assert.Equal("Couldn't check for updates. Check your internet connection.", Page.Open().Error("installUpdate")); }
        finally { Environment.SetEnvironmentVariable("LORVORIA_UPDATES", manifest); }
    }

    [Fact]
    public void SecretIsClearedAfterItsTimeUnlessTheClipboardChanged()
    {
        var page = Page.Open();
        Assert.False(page.Call("copySecret", new { text = "" })!.GetValue<bool>());

        page.Call("copySecret", new { text = "482913", clearAfter = 1 });
        Assert.Equal("482913", Ui.Run(Clipboard.GetText));
        Ui.WaitFor(() => !Ui.Run(Clipboard.ContainsText), 10);

        page.Call("copySecret", new { text = "715204", clearAfter = 1 });
        page.Call("copy", new { text = "mine" });
        Thread.Sleep(2000);
        Assert.Equal("mine", Ui.Run(Clipboard.GetText));
    }
}
