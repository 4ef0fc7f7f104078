using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The tests start the programs and share one display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    public static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../out"));

    public static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "telvavan-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Answers /api/bootstrap on the port with 200, anything else with 404.</summary>
    public static HttpListener Serve(int port)
    {
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        new Thread(() => {
            try
            {
                while (true)
                {
                    HttpListenerContext c = http.GetContext();
                    c.Response.StatusCode = c.Request.Url.AbsolutePath == "/api/bootstrap" ? 200 : 404;
                    c.Response.Close();
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
        return http;
    }

    /// <summary>
    /// Lays the folder out as installed, with server-url.txt and the test's recorder at the browser
    /// path; returns the file that the recorder writes its arguments to, one a line.
    /// </summary>
    public static string LayOut(string dir, string server)
    {
        foreach (string f in new[] { "TELVAVAN-App.exe", "TELVAVAN-Widget.exe", "libuser32.so" })
            File.Copy(Path.Combine(Out, f), Path.Combine(dir, f), true);
        File.WriteAllText(Path.Combine(dir, "server-url.txt"), server);
        string record = Path.Combine(dir, "browser-args.txt");
        File.WriteAllText(Path.Combine(dir, "recorder"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + record + "'\n");
        Sh("chmod +x recorder && mkdir -p 'C:/Program Files/Google/Chrome/Application' && " +
           "ln -sf \"$PWD/recorder\" 'C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe' && " +
           "ln -sf \"$PWD/recorder\" 'C:/Program Files/Google/Chrome/Application/chrome.exe'", dir);
        return record;
    }

    /// <summary>Runs a program of the folder with mono, named as the wrapper names it, the folder as working folder.</summary>
    public static Process Start(string dir, string exe, string args = "")
    {
        string runtime = Path.Combine(Out, "runtime", Path.GetFileNameWithoutExtension(exe));
        ProcessStartInfo psi = new ProcessStartInfo(File.Exists(runtime) ? runtime : "mono", exe + " " + args);
        psi.WorkingDirectory = dir;
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["PATH"] = Path.Combine(Out, "../stubs/cmd") + ":" + psi.EnvironmentVariables["PATH"];
        return Process.Start(psi);
    }

    public static void End(Process p)
    {
        try { p.Kill(); p.WaitForExit(5000); } catch { }
    }

    /// <summary>Runs a shell command and gives back what it printed.</summary>
    public static string Sh(string command, string dir = null)
    {
        ProcessStartInfo psi = new ProcessStartInfo("/bin/sh", "-c \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
        psi.WorkingDirectory = dir ?? Path.GetTempPath();
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            if (condition()) return true;
        return condition();
    }
}
