/*
 * Runs TELVAVAN-App next to a trayer panel and a window that the test opens on its own thread,
 * then reads that window's state back through xdotool and xprop. The app is expected to act on the
 * window by its title: place and size it, set or clear its above state, and follow title changes.
 * The tray menu and a bare HTTP request on a local port also toggle pinning. Each test gets a
 * fresh folder, port, server, tray and app.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>TELVAVAN-App started as in the launch test, with trayer as system tray and windows of the test's own.</summary>
public class PinTests : IDisposable
{
    readonly string dir = Helpers.NewFolder();
    readonly int port = Helpers.FreePort();
    readonly HttpListener http;
    readonly Process tray = Process.Start("trayer", "--edge top --align right --widthtype pixel --width 100 --heighttype pixel --height 24");
    readonly Process app;
    Form window;

    public PinTests()
    {
        http = Helpers.Serve(port);
        Helpers.LayOut(dir, "http://127.0.0.1:" + port);
        Thread.Sleep(1000);
        app = Helpers.Start(dir, "TELVAVAN-App.exe");
    }

    public void Dispose()
    {
        // The window belongs to the thread running its message loop, so it is closed through
        // Invoke, which also ends that Application.Run.
        if (window != null) window.Invoke((Action)window.Close);
        Helpers.End(app);
        Helpers.End(tray);
        http.Close();
    }

    /// <summary>Opens a window of the test's own; its title ends in a tag that xdotool finds it by.</summary>
    void Open(string title)
    {
        ManualResetEvent shown = new ManualResetEvent(false);
        // The test thread has no message loop, so the window gets a thread of its own; WaitOne
        // keeps xdotool queries from running before the window is shown.
        new Thread(() => {
            window = new Form { Text = title, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 300, 300) };
            window.Shown += delegate { shown.Set(); };
            Application.Run(window);
        }).Start();
        shown.WaitOne();
    }

    void Retitle(string title)
    {
        window.Invoke((Action)(() => window.Text = title));
    }

    /// <summary>Position, size and whether the window is on top, as the X server has them.</summary>
    static string State()
    {
        // Takes the first top-level window whose name ends in #test, then prints its geometry and
        // its _NET_WM_STATE, which holds the above flag.
        return Helpers.Sh("id=$(xdotool search --maxdepth 1 --name '#test$' | head -1); xdotool getwindowgeometry $id; xprop -id $id _NET_WM_STATE");
    }

    static void Shows(params string[] parts)
    {
        Assert.True(Helpers.WaitFor(() => Array.TrueForAll(parts, State().Contains), 5), State());
    }

    static string Signal(string query)
    {
        using (TcpClient client = new TcpClient("127.0.0.1", 44777))
        {
            byte[] request = Encoding.UTF8.GetBytes("GET /?" + query + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            client.GetStream().Write(request, 0, request.Length);
            return new StreamReader(client.GetStream()).ReadToEnd();
        }
    }

    [Fact]
    public void WidgetWindowIsPlacedPinnedAndFollowsItsTitle()
    {
        Open("캘린더 위젯 #test");
        // With a working area 1920 pixels wide, the expected x is 1920 - 410 = 1510, which leaves
        // 15 pixels between the 395-wide window and the right edge.
        Shows("Position: " + (Screen.PrimaryScreen.WorkingArea.Width - 410) + ",40", "Geometry: 395x690", "_NET_WM_STATE_ABOVE");
        Retitle("캘린더 위젯 [🔽접기] #test");
        Shows("Geometry: 395x390");
        Retitle("캘린더 위젯 #test");
        Shows("Geometry: 395x690");
        Retitle("캘린더 위젯 [📌해제] #test");
        Assert.True(Helpers.WaitFor(() => !State().Contains("_NET_WM_STATE_ABOVE"), 5));
    }

    [Fact]
    public void MarkerWindowIsPinnedAndUnpinnedByItsTitle()
    {
        Open("TELVAVAN - 사내 일정공유 [📌고정] #test");
        Shows("_NET_WM_STATE_ABOVE");
        Retitle("TELVAVAN - 사내 일정공유 [📌해제] #test");
        Assert.True(Helpers.WaitFor(() => !State().Contains("_NET_WM_STATE_ABOVE"), 5));
    }

    [Fact]
    public void TrayMenuUnpinsThePinSignalPinsAndExitEnds()
    {
        Open("캘린더 위젯 #test");
        Shows("_NET_WM_STATE_ABOVE");
        Menu(top: true);
        Assert.True(Helpers.WaitFor(() => !State().Contains("_NET_WM_STATE_ABOVE"), 5));

        string reply = Signal("target=widget&pinned=1");
        Assert.StartsWith("HTTP/1.1 200 OK\r\n", reply);
        Assert.Contains("Access-Control-Allow-Origin: *\r\n", reply);
        Assert.EndsWith("\r\n\r\nOK", reply);
        Shows("_NET_WM_STATE_ABOVE");
        Assert.EndsWith("OK", Signal("other"));

        Menu(top: false);
        Assert.True(app.WaitForExit(5000));
    }

    /// <summary>Right-clicks the tray icon and clicks the menu's first item (the pin toggle) or its last (exit).</summary>
    static void Menu(bool top)
    {
        Match icon = null;
        // Finds the 22x22 icon window and its absolute position; adding 11 to each coordinate
        // clicks its centre, so an icon at 1820,1 is clicked at 1831,12.
        Assert.True(Helpers.WaitFor(() => (icon = Regex.Match(Helpers.Sh("xwininfo -root -tree"), @" 22x22\+0\+0 +\+(\d+)\+(\d+)")).Success, 10));
        Helpers.Sh("xdotool mousemove " + (int.Parse(icon.Groups[1].Value) + 11) + " " + (int.Parse(icon.Groups[2].Value) + 11) + " click 3");
        Match menu = null;
        Assert.True(Helpers.WaitFor(() => (menu = Regex.Match(Helpers.Sh("xwininfo -root -children"), @"""Menu PopUp"": \(\) +\d+x(\d+)\+(\d+)\+(\d+)")).Success, 5));
        int height = int.Parse(menu.Groups[1].Value), x = int.Parse(menu.Groups[2].Value), y = int.Parse(menu.Groups[3].Value);
        // Clicks 12 pixels inside the menu's top or bottom edge: for a menu at y 30 that is 80
        // tall, the first item is clicked at y 42 and the last at y 98.
        Helpers.Sh("xdotool mousemove " + (x + 50) + " " + (top ? y + 12 : y + height - 12) + " click 1");
    }

    [Fact]
    public void AppEndsByItselfWhenNoWindowIsLeft()
    {
        Stopwatch clock = Stopwatch.StartNew();
        Assert.True(app.WaitForExit(40000));
        // With no matching window, the app must outlive 20 seconds and still exit before 40.
        Assert.InRange(clock.Elapsed.TotalSeconds, 20, 40);
    }
}
