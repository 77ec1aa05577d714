namespace Lorvoria.Desktop.Tests;

public class RemoteTests
{
    public RemoteTests() => Ui.Clean();

    [Fact]
    public void ViewerOpensOnTheRemoteLaunchPageOncePerDevice()
    {
        var page = Page.Open();
        page.Call("remote", new { id = 1, name = "Office PC" });
        Assert.Empty(Ui.Windows<ViewerForm>()); // signed out: nothing opens

        page.SignIn();
        page.Call("remote", new { id = 1, name = "Office PC" });
        page.Call("remote", new { id = 1, name = "Office PC" });
        var viewer = Assert.Single(Ui.Windows<ViewerForm>());
        Ui.WaitFor(() => Ui.Run(() => viewer.Core?.Source ?? "").StartsWith("https://app.lorvoria.com/remote-launch/1?"));
        Assert.Equal("Office PC — Lorvoria Remote", Ui.Run(() => viewer.Text));

        Ui.Run(viewer.Close);
        page.WaitEvent("remoteClosed", e => e["id"]!.GetValue<int>() == 1);
    }
}
