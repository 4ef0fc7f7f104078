/*
 * Runs the launcher programs in a folder laid out as installed, with a recording script at the
 * browser path, and checks the arguments that script received. Each test instance picks its own
 * free port. Only tests that call Serve answer on that port, so the last test finds the server
 * down. Dispose closes the listener when one was started.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

public class LaunchTests : IDisposable
{
    readonly string dir = Helpers.NewFolder();
    readonly int port = Helpers.FreePort();
    HttpListener http;

    /// <summary>Starts a program of a folder laid out as installed and gives back the browser's arguments.</summary>
    string[] Launch(string exe, string args = "")
    {
        string record = Helpers.LayOut(dir, "http://127.0.0.1:" + port);
        var program = Helpers.Start(dir, exe, args);
        try
        {
            // Waits until the file holds a line that is exactly "Profile" at its end, which is the
            // last argument, so a file that is still being written is not read.
            Assert.True(Helpers.WaitFor(() => File.Exists(record) && File.ReadAllText(record).Contains("Profile\n"), 20));
            return File.ReadAllLines(record);
        }
        finally { Helpers.End(program); }
    }

    public void Dispose()
    {
        if (http != null) http.Close();
    }

    [Fact]
    public void AppOpensTheHubInABrowserAppWindow()
    {
        http = Helpers.Serve(port);
        string[] args = Launch("TELVAVAN-App.exe");
        Assert.Contains("--app=http://127.0.0.1:" + port, args);
        Assert.Contains("--window-size=1440,900", args);
        Assert.EndsWith("AppProfile", args.Last());
    }

    [Fact]
    public void WidgetOpensTheCalendarWidgetAtTheScreensRightEdge()
    {
        http = Helpers.Serve(port);
        string[] args = Launch("TELVAVAN-Widget.exe", "--widget");
        Assert.Contains("--app=http://127.0.0.1:" + port + "/widget.html", args);
        Assert.Contains("--window-size=395,690", args);
        Assert.Contains("--window-position=" + (Screen.PrimaryScreen.WorkingArea.Width - 410) + ",40", args);
        Assert.EndsWith("WidgetProfile", args.Last());
    }

    [Fact]
    public void AppFallsBackToTheBundledPageWhenTheServerIsDown()
    {
        string page = Path.Combine(dir, "app", "index.html");
        Directory.CreateDirectory(Path.GetDirectoryName(page));
        File.WriteAllText(page, "<title>TELVAVAN - 사내 일정공유</title>");
        // AbsoluteUri gives the escaped file URI form of the bundled page, which is the form the
        // app is expected to pass after the bootstrap check fails.
        Assert.Contains("--app=" + new Uri(page).AbsoluteUri, Launch("TELVAVAN-App.exe"));
    }
}
