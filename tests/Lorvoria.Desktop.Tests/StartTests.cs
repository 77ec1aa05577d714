using System.Diagnostics;

namespace Lorvoria.Desktop.Tests;

public class StartTests
{
    public StartTests() => Ui.Clean();

    [Fact]
    public void SecondStartHandsItsLinkToTheRunningApp()
    {
        var page = Page.Open();
        page.Call("meetInfo");
        Program.ListenForOtherInstances(page.Main);

        var second = Process.Start(new ProcessStartInfo("mono",
            $"\"{Path.Combine(AppContext.BaseDirectory, "OptaMeet.exe")}\" optameet://open?url=https%3A%2F%2Fapp.lorvoria.com%2Fm%2Fabc") { UseShellExecute = false })!;
        Assert.True(second.WaitForExit(30_000));

        page.WaitEvent("openLink", e => e["url"]?.ToString() == "https://app.lorvoria.com/m/abc");
        Assert.False(File.Exists(AppPaths.PendingOpen));
    }
}
