using System.Diagnostics;

namespace Lorvoria.Desktop.Tests;

public class StartTests
{
    public StartTests() => Ui.Clean();

    static void SecondStart(string meeting)
    {
        var second = Process.Start(new ProcessStartInfo("mono",
            $"\"{Path.Combine(AppContext.BaseDirectory, "OptaMeet.exe")}\" optameet://open?url=https%3A%2F%2Fapp.lorvoria.com%2Fm%2F{meeting}") { UseShellExecute = false })!;
        Assert.True(second.WaitForExit(30_000));
    }

    [Fact]
    public void SecondStartHandsItsLinkToTheRunningApp()
    {
        // The first app is still starting: its window isn't made yet.
        var main = Ui.Run(() => new MainForm(false));
        Program.ListenForOtherInstances(main);
        SecondStart("abc");

        var page = Page.Open(main);
        page.Call("meetInfo");
        page.WaitEvent("openLink", e => e["url"]?.ToString() == "https://app.lorvoria.com/m/abc");

        SecondStart("xyz");
        page.WaitEvent("openLink", e => e["url"]?.ToString() == "https://app.lorvoria.com/m/xyz");
        Assert.False(File.Exists(AppPaths.PendingOpen));
    }

    [Fact]
    public void StartDropsOldInstallersAndRunsNoUnsignedOne()
    {
        var updates = Directory.CreateDirectory(Path.Combine(AppPaths.Root, "updates")).FullName;
        string Installer(string version)
        {
            var path = Path.Combine(updates, $"OptaMeetSetup-{version}.exe");
            File.WriteAllText(path, "not signed " + version);
            using var sha = System.Security.Cryptography.SHA256.Create();
            File.WriteAllText(path + ".sha256", string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2"))));
            return path;
        }
        var old = Installer("0.9.0");
        var newer = Installer("9.0.0");

        // Its own temp folder keeps its single-instance pipe apart from this test run's.
        var tmp = Directory.CreateDirectory(Path.Combine(AppPaths.Root, "tmp")).FullName;
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "OptaMeet.exe")}\"") { UseShellExecute = false };
        start.EnvironmentVariables["TMPDIR"] = tmp;
        using var app = Process.Start(start)!;
        try
        {
            Ui.WaitFor(() => app.HasExited || Directory.GetFileSystemEntries(tmp, "*OptaMeet*").Length > 0, 60);
            Assert.False(app.HasExited); // the main window was made and listens for second launches
            Assert.False(File.Exists(old) || File.Exists(old + ".sha256"));
            Assert.True(File.Exists(newer));
        }
        finally { if (!app.HasExited) app.Kill(); }
    }
}
