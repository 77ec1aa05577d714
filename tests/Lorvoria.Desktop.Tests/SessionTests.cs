namespace Lorvoria.Desktop.Tests;

/// <summary>Sign-in, the platform calls that need it, sign-out, and what survives a restart.</summary>
public class SessionTests
{
    public SessionTests() => Ui.Clean();

    [Fact]
    public void SignInSolvesTheSecurityCheckAndCallsWithTheToken()
    {
        var page = Page.Open();
        var login = page.Call("login", new { email = Page.Ana, password = Page.AnaPassword, remember = true })!;
        Assert.Equal(200, login["status"]!.GetValue<int>());
        Assert.True(page.Call("init")!["signedIn"]!.GetValue<bool>());

        var devices = page.Call("api", new { method = "GET", path = "/devices" })!;
        Assert.Contains(devices["data"]!["devices"]!.AsArray(), d => d!["name"]!.ToString() == "Office PC");
    }

    [Fact]
    public void WrongPasswordAndBadPathsAreRefused()
    {
        var page = Page.Open();
        var login = page.Call("login", new { email = Page.Ana, password = "wrong", remember = true })!;
        Assert.Equal(401, login["status"]!.GetValue<int>());
        Assert.Equal("Wrong email or password.", login["error"]!.ToString());
        Assert.False(page.Call("init")!["signedIn"]!.GetValue<bool>());

        foreach (var path in new[] { "/recordings/../devices", "/x?u=http://elsewhere", "//elsewhere/api" })
        {
            var refused = page.Call("api", new { method = "GET", path })!;
            Assert.Equal(0, refused["status"]!.GetValue<int>());
            Assert.Equal("Invalid path", refused["error"]!.ToString());
        }
    }

    [Fact]
    public async Task AnEndedSessionSignsOutLocallyAndTellsThePage()
    {
        var page = Page.Open().SignIn();
        await new ApiClient().SignOutAsync(); // the remembered token, ended elsewhere

        var devices = page.Call("api", new { method = "GET", path = "/devices" })!;
        Assert.Equal(401, devices["status"]!.GetValue<int>());
        page.WaitEvent("signedOut");
        Assert.False(page.Call("init")!["signedIn"]!.GetValue<bool>());
    }

    [Fact]
    public void RememberedSignInSurvivesARestartUntilSignOut()
    {
        var page = Page.Open().SignIn(remember: true);
        Assert.Equal(page.Main.Api.Token, new ApiClient().Token);
        page.Call("logout");
        Assert.Null(new ApiClient().Token);

        page.SignIn(remember: false);
        Assert.NotNull(page.Main.Api.Token);
        Assert.Null(new ApiClient().Token);
    }

    [Fact]
    public void SettingsAndEachLayoutsBoundsSurviveARestart()
    {
        var first = Page.Open();
        var full = Ui.Run(() => first.Main.Bounds);
        first.Call("saveSettings", new { settings = new { theme = "light", layout = "slim", closeToTray = true }, launchAtSignIn = true });
        var slim = Ui.Run(() => first.Main.Bounds);
        Assert.True(slim.Width < full.Width);

        Ui.Run(first.Main.Close);
        Assert.False(Ui.Run(() => first.Main.Visible || first.Main.IsDisposed)); // hidden to the tray

        var second = Page.Open();
        var init = second.Call("init")!;
        Assert.Equal("light", init["settings"]!["theme"]!.ToString());
        Assert.True(init["settings"]!["closeToTray"]!.GetValue<bool>());
        Assert.True(init["launchAtSignIn"]!.GetValue<bool>());
        Assert.Equal(slim, Ui.Run(() => second.Main.Bounds));

        second.Call("saveSettings", new { settings = new { layout = "full" }, launchAtSignIn = false });
        Assert.Equal(full, Ui.Run(() => second.Main.Bounds));
        Assert.False(second.Call("init")!["launchAtSignIn"]!.GetValue<bool>());
    }
}
