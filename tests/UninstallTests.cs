/*
 * Installs through the wizard and lays the same folder out for a launch, then starts the app and
 * runs Uninstall.exe twice. The first run's box is answered with Tab and Return, and afterwards
 * the app, the registry entry and the files must all remain. The second run answers two boxes with
 * Return, and the uninstaller must exit with 0, end the app, delete the registry entry and remove
 * the folder.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

public class UninstallTests
{
    /// <summary>Waits for a message box other than the one answered before and sends it the keys.</summary>
    static string Answer(string keys, string before = null)
    {
        string box = null;
        // Matches visible top-level windows whose name starts with TELVAVAN followed by any
        // character but a dash, which leaves out app titles such as "TELVAVAN - …"; skipping
        // before makes a second call wait for a new box.
        Assert.True(Helpers.WaitFor(() => (box = Helpers.Sh("xdotool search --onlyvisible --maxdepth 1 --name '^TELVAVAN [^-]'").Split().FirstOrDefault(id => id != "" && id != before)) != null, 20));
        Helpers.Sh("xdotool key --window " + box + " " + keys);
        return box;
    }

    [Fact]
    public void UninstallAsksThenStopsTheProgramAndRemovesTheEntryAndTheFolder()
    {
        string folder = Path.Combine(Helpers.NewFolder(), "TELVAVAN WorkSync");
        InstallTests.Install(folder, "http://127.0.0.1:" + Helpers.FreePort(), new List<string>());
        string record = Helpers.LayOut(folder, "http://127.0.0.1:" + Helpers.FreePort());
        var app = Helpers.Start(folder, "TELVAVAN-App.exe");
        Assert.True(Helpers.WaitFor(() => File.Exists(record), 20));
        const string entry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TELVAVAN_WorkSync";

        var uninstall = Helpers.Start(folder, "Uninstall.exe");
        Answer("Tab Return");
        Assert.True(uninstall.WaitForExit(10000));
        Assert.False(app.HasExited);
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(entry));
        Assert.True(File.Exists(Path.Combine(folder, "Uninstall.exe")));

        uninstall = Helpers.Start(folder, "Uninstall.exe");
        // The inner call answers the first box and hands its id to the outer call, which then
        // waits for the next box instead of the first one while it is still closing.
        Answer("Return", Answer("Return"));
        Assert.True(uninstall.WaitForExit(10000));
        Assert.Equal(0, uninstall.ExitCode);
        Assert.True(app.HasExited);
        // Mono caches the registry keys that this process has opened, and another process's delete
        // does not reach that cache.
        foreach (string cache in new[] { "key_to_handler", "dir_to_handler" })
            ((IDictionary)typeof(Registry).Assembly.GetType("Microsoft.Win32.KeyHandler").GetField(cache, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        Assert.Null(Registry.CurrentUser.OpenSubKey(entry));
        Assert.True(Helpers.WaitFor(() => !Directory.Exists(folder), 10));
    }
}
