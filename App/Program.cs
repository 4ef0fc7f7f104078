/*
 * Opens a calendar widget or dashboard page as a browser app window, then keeps windows whose
 * titles match certain text pinned on top and sized from a tray process. Main launches a window
 * first. Only the instance that creates the named mutex goes on to start a loopback HTTP listener,
 * a tray menu and a 250 ms timer. The listener, the timer and the menu all call
 * EnforceWindowPinAndBounds, which finds windows by title and changes their z-order and size.
 * Those calls share the set of positioned widget handles, each handle's last compact flag and the
 * global pin switch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

class Program
{
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc enumProc, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// The extended style is read only to test the topmost bit, so z-order calls are made just when
    /// the current state differs from the wanted one.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOPMOST = 0x00000008;

    private const uint SWP_NOSIZE = 0x0001;
    /// <summary>
    /// NOMOVE, NOSIZE and NOACTIVATE together make SetWindowPos change only the z-order, without
    /// moving the window or taking focus.
    /// </summary>
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;

    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

    /// <summary>
    /// Handles here have already had their first placement; menu relaunches clear the set so that
    /// every widget found on the next pass is placed again.
    /// </summary>
    private static HashSet<IntPtr> initializedWidgets = new HashSet<IntPtr>();
    /// <summary>
    /// Holds each widget's compact flag from the previous pass, so a resize happens only when the
    /// title's compact marker appears or disappears.
    /// </summary>
    private static Dictionary<IntPtr, bool> lastCompactState = new Dictionary<IntPtr, bool>();
    /// <summary>
    /// Starts true and is toggled by the tray menu; the listener can only set it to true.
    /// </summary>
    private static bool forcePinAllWidgets = true;
    /// <summary>
    /// Counts consecutive watchdog ticks in which no matching window was found.
    /// </summary>
    private static int idleTicks = 0;

    private static void LaunchBrowserWindow(bool isWidget)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string serverUrlFile = System.IO.Path.Combine(baseDir, "server-url.txt");
        string baseServer = "http://192.168.99.222:4000";
        
        if (System.IO.File.Exists(serverUrlFile))
        {
            string readUrl = System.IO.File.ReadAllText(serverUrlFile).Trim();
            if (!String.IsNullOrEmpty(readUrl))
                baseServer = readUrl.TrimEnd('/');
        }
        
        string targetUrl = isWidget ? baseServer + "/widget.html" : baseServer;
        
        bool isNodeRunning = false;
        try {
            // GetResponse throws on error statuses and on the 1.8 s timeout, and the catch turns
            // any failure into "not running".
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseServer + "/api/bootstrap");
            req.Timeout = 1800;
            req.Method = "GET";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                isNodeRunning = (resp.StatusCode == HttpStatusCode.OK);
            }
        } catch { isNodeRunning = false; }
        
        if (!isNodeRunning)
        {
            // Falls back to the bundled page as a file URI; if that file is missing, the server
            // URL is kept anyway.
            string localHtmlPath = System.IO.Path.Combine(baseDir, "app", isWidget ? "widget.html" : "index.html");
            if (System.IO.File.Exists(localHtmlPath))
            {
                targetUrl = new Uri(localHtmlPath).AbsoluteUri;
            }
        }
        
        // Checked in order, and the first path that exists is used.
        string[] paths = new string[] {
            @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
            @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
            @"C:\Program Files\Google\Chrome\Application\chrome.exe",
            @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe"
        };
        
        string browserPath = null;
        foreach (string p in paths)
        {
            if (System.IO.File.Exists(p)) { browserPath = p; break; }
        }
        
        if (browserPath != null)
        {
            // Widget and dashboard get separate profile folders. The widget sits 410 px in from
            // the right edge: a 1920 px working area gives x = 1510, and a narrow screen is
            // clamped to 20.
            string profileDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELVAVAN_WorkSync", isWidget ? "WidgetProfile" : "AppProfile");
            int screenW = Screen.PrimaryScreen.WorkingArea.Width;
            string args = isWidget ? 
                String.Format("--new-window --app=\"{0}\" --window-size=395,690 --window-position={1},40 --user-data-dir=\"{2}\"", targetUrl, Math.Max(20, screenW - 410), profileDir) :
                String.Format("--new-window --app=\"{0}\" --window-size=1440,900 --user-data-dir=\"{1}\"", targetUrl, profileDir);
            
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = browserPath;
            psi.Arguments = args;
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
        else
        {
            // With no known browser, the shell opens the URL with its default handler, and no
            // window size or position is applied.
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = targetUrl;
            psi.UseShellExecute = true;
            Process.Start(psi);
        }
    }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// Field order matches the Win32 rectangle that GetWindowRect fills.
    /// </summary>
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Walks every top-level window and returns how many matched either title test; the watchdog
    /// uses that count to decide when to exit.
    /// </summary>
    private static int EnforceWindowPinAndBounds()
    {
        int matchedCount = 0;
        int screenW = Screen.PrimaryScreen.WorkingArea.Width;

        // The watchdog tick and the pin listener's thread both run this pass, so the handle
        // collections are used under one lock.
        lock (initializedWidgets)
        EnumWindows(delegate (IntPtr hWnd, IntPtr lParam) {
            // Invisible and untitled windows are skipped; the buffer gets one extra slot for the
            // terminating null.
            if (!IsWindowVisible(hWnd)) return true;
            int length = GetWindowTextLength(hWnd);
            if (length <= 0) return true;
            
            StringBuilder sb = new StringBuilder(length + 1);
            GetWindowText(hWnd, sb, sb.Capacity);
            string title = sb.ToString();

            // The widget test is checked first, so a title that matches both tests is handled as a
            // widget.
            bool isCalendarWidget = title.Contains("캘린더 위젯") || title.Contains("캘린더 데스크톱 위젯");
            bool isPinButtonMarker = title.Contains("TELVAVAN - 사내 일정공유");

            if (!isCalendarWidget && !isPinButtonMarker) return true;
            matchedCount++;

            int exStyle = GetWindowLong(hWnd, GWL_EXSTYLE);
            bool isCurrentlyTopmost = (exStyle & WS_EX_TOPMOST) != 0;

            if (isCalendarWidget)
            {
                // Pinning needs the global switch on and the opt-out marker absent. The compact
                // marker selects a height of 390 px instead of 690 px.
                bool wantPin = forcePinAllWidgets && !title.Contains("[📌해제]");
                bool isCompact = title.Contains("[🔽접기]");

                // On the first sighting the widget is moved to the top-right spot at 395 px wide,
                // given its z-order and shown. These flags do not include NOACTIVATE.
                if (!initializedWidgets.Contains(hWnd))
                {
                    initializedWidgets.Add(hWnd);
                    int targetX = Math.Max(20, screenW - 410);
                    int targetY = 40;
                    int targetH = isCompact ? 390 : 690;
                    SetWindowPos(hWnd, wantPin ? HWND_TOPMOST : HWND_NOTOPMOST, targetX, targetY, 395, targetH, SWP_SHOWWINDOW);
                    lastCompactState[hWnd] = isCompact;
                }
                else
                {
                    // Later passes touch z-order only on a mismatch, which avoids calling
                    // SetWindowPos on every 250 ms tick.
                    if (wantPin && !isCurrentlyTopmost)
                    {
                        SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                    }
                    else if (!wantPin && isCurrentlyTopmost)
                    {
                        SetWindowPos(hWnd, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                    }

                    // A handle with no stored flag counts as not compact. The resize keeps
                    // position and width, with width raised to at least 360 px: a 300 px wide
                    // window becomes 360 px.
                    bool lastComp = lastCompactState.ContainsKey(hWnd) ? lastCompactState[hWnd] : false;
                    if (isCompact != lastComp)
                    {
                        lastCompactState[hWnd] = isCompact;
                        RECT rect;
                        if (GetWindowRect(hWnd, out rect))
                        {
                            int curW = Math.Max(360, rect.Right - rect.Left);
                            int targetH = isCompact ? 390 : 690;
                            SetWindowPos(hWnd, wantPin ? HWND_TOPMOST : HWND_NOTOPMOST, rect.Left, rect.Top, curW, targetH, SWP_NOACTIVATE);
                        }
                    }
                }
            }
            else if (isPinButtonMarker)
            {
                // This window follows its own title markers and ignores the global switch; a title
                // with neither marker is left alone.
                bool wantPin = title.Contains("[📌고정]");
                bool wantUnpin = title.Contains("[📌해제]");
                
                if (wantPin && !isCurrentlyTopmost)
                {
                    SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                }
                else if (wantUnpin && isCurrentlyTopmost)
                {
                    SetWindowPos(hWnd, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                }
            }

            return true;
        }, IntPtr.Zero);

        return matchedCount;
    }

    private static void StartLocalPinSignalServer()
    {
        // A background thread, so the listener does not keep the process alive after
        // Application.Exit.
        Thread t = new Thread(() =>
        {
            try
            {
                // If Start throws, for example because the port is taken, the outer catch ends the
                // thread quietly and the app runs on without the listener.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 44777);
                listener.Start();
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream ns = client.GetStream())
                    try
                    {
                        // Only one read of at most 1024 bytes is checked, and the keys are matched
                        // as substrings anywhere in the request.
                        byte[] buffer = new byte[1024];
                        int bytesRead = ns.Read(buffer, 0, buffer.Length);
                        if (bytesRead > 0)
                        {
                            string req = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                            if (req.Contains("target=widget") && req.Contains("pinned=1"))
                            {
                                forcePinAllWidgets = true;
                            }
                        }
                        // The allow-origin header lets a page from any origin read the reply;
                        // Content-Length 2 matches the "OK" body.
                        string resp = "HTTP/1.1 200 OK\r\nAccess-Control-Allow-Origin: *\r\nContent-Length: 2\r\nConnection: close\r\n\r\nOK";
                        byte[] respBytes = Encoding.UTF8.GetBytes(resp);
                        ns.Write(respBytes, 0, respBytes.Length);
                    }
                    // A client that drops its connection ends only its own request, not the loop.
                    catch (System.IO.IOException) { }
                    // Applies the signal immediately on this thread, which is why the pass locks
                    // the shared handle set.
                    EnforceWindowPinAndBounds();
                }
            }
            catch { }
        });
        t.IsBackground = true;
        t.Start();
    }

    [STAThread]
    static void Main(string[] args)
    {
        // Widget mode comes from the flag or from an app domain name containing "Widget".
        bool asWidget = false;
        foreach (string arg in args)
        {
            if (arg.Equals("--widget", StringComparison.OrdinalIgnoreCase)) asWidget = true;
        }
        if (AppDomain.CurrentDomain.FriendlyName.IndexOf("Widget", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            asWidget = true;
        }

        // Runs before the mutex check, so every start opens a window; a second instance then
        // returns and leaves the watching to the first.
        LaunchBrowserWindow(asWidget);

        bool createdNew;
        // The mutex is held until Application.Run returns and is released on dispose.
        using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, "TELVAVAN_WorkSync_PinWatcher_v2", out createdNew))
        {
            if (!createdNew)
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            StartLocalPinSignalServer();

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string iconPath = System.IO.Path.Combine(baseDir, "telvavan.ico");
            
            NotifyIcon tray = new NotifyIcon();
            if (System.IO.File.Exists(iconPath))
            {
                try { tray.Icon = new Icon(iconPath); } catch { tray.Icon = SystemIcons.Application; }
            }
            else
            {
                tray.Icon = SystemIcons.Application;
            }
            
            tray.Text = "TELVAVAN 위젯 항상 위 고정 컨트롤러";
            tray.Visible = true;

            ContextMenu menu = new ContextMenu();
            
            // Flips the switch, syncs the check mark and applies the change at once instead of
            // waiting for the next tick.
            MenuItem pinToggle = new MenuItem("📌 캘린더 위젯 항상 위 고정 유지", delegate(object s, EventArgs e) {
                forcePinAllWidgets = !forcePinAllWidgets;
                ((MenuItem)s).Checked = forcePinAllWidgets;
                EnforceWindowPinAndBounds();
            });
            // Matches the initial value of forcePinAllWidgets.
            pinToggle.Checked = true;

            MenuItem launchWidget = new MenuItem("📅 캘린더 데스크톱 위젯 띄우기", delegate(object s, EventArgs e) {
                // Clearing the set also makes existing widgets move back to the top-right spot on
                // the next pass.
                lock (initializedWidgets) initializedWidgets.Clear();
                LaunchBrowserWindow(true);
            });

            MenuItem launchDashboard = new MenuItem("🖥️ TELVAVAN 사내 협업 허브 열기", delegate(object s, EventArgs e) {
                LaunchBrowserWindow(false);
            });

            MenuItem exit = new MenuItem("종료", delegate(object s, EventArgs e) {
                tray.Visible = false;
                Application.Exit();
            });

            menu.MenuItems.Add(pinToggle);
            menu.MenuItems.Add("-");
            menu.MenuItems.Add(launchWidget);
            menu.MenuItems.Add(launchDashboard);
            menu.MenuItems.Add("-");
            menu.MenuItems.Add(exit);

            tray.ContextMenu = menu;

            tray.DoubleClick += delegate(object s, EventArgs e) {
                lock (initializedWidgets) initializedWidgets.Clear();
                LaunchBrowserWindow(true);
            };

            // A Forms timer runs its ticks on the UI thread, so the menu and the watchdog never
            // overlap; only the listener thread runs alongside them.
            System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer();
            watchdog.Interval = 250;
            watchdog.Tick += delegate(object s, EventArgs e) {
                int matched = EnforceWindowPinAndBounds();
                // Only the 101st consecutive empty tick triggers exit, and any match resets the
                // count.
                if (matched == 0)
                {
                    idleTicks++;
                    if (idleTicks > 100) // 25 seconds without any matching windows
                    {
                        tray.Visible = false;
                        Application.Exit();
                    }
                }
                else
                {
                    idleTicks = 0;
                }
            };
            watchdog.Start();

            // Runs a message loop with no form until a menu action or the watchdog calls Exit.
            Application.Run();
        }
    }
}
