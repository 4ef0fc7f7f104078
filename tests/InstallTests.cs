/*
 * Drives the installer's wizard inside the test process through reflection: Install creates the
 * form by type name, fills its private text boxes and check box, and calls its private click
 * handler directly. A timer collects each message box's title and closes the box, so that call can
 * return. The facts then check what the install left on disk and under the current user's
 * registry, and how the wizard handles a blank server and a folder that cannot be made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class InstallTests
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TELVAVAN_WorkSync";

    /// <summary>
    /// Reads a private instance field by name; for a name the form lacks, GetField gives null, and
    /// the call ends in a NullReferenceException.
    /// </summary>
    static object Field(Form form, string name)
    {
        return form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    /// <summary>
    /// Fills in the wizard as its Main creates it, "launch now" unchecked, clicks Install and closes
    /// the message boxes; gives back the wizard and the boxes' titles.
    /// </summary>
    public static Form Install(string folder, string server, List<string> boxes)
    {
        Form form = (Form)Activator.CreateInstance(Type.GetType("SetupForm, TELVAVAN-Setup"));
        ((TextBox)Field(form, "txtInstallPath")).Text = folder;
        ((TextBox)Field(form, "txtServerUrl")).Text = server;
        ((CheckBox)Field(form, "chkLaunchNow")).Checked = false;
        // The timer can tick only while the handler sits in a message box's modal loop, which
        // pumps messages; without it the Invoke below would block on the first box.
        Timer timer = new Timer();
        timer.Interval = 200;
        timer.Tick += delegate {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                boxes.Add(box.Text);
                box.Close();
            }
        };
        timer.Start();
        form.GetType().GetMethod("BtnInstall_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
        timer.Stop();
        return form;
    }

    [Fact]
    public void InstallUnpacksTheProgramsAndRegistersTheUninstaller()
    {
        string folder = Path.Combine(Helpers.NewFolder(), "TELVAVAN WorkSync");
        List<string> boxes = new List<string>();
        Install(folder, "http://127.0.0.1:4000", boxes);

        Assert.Equal(new[] { "TELVAVAN 설치 완료" }, boxes);
        foreach (string exe in new[] { "TELVAVAN-App.exe", "TELVAVAN-Widget.exe", "Uninstall.exe" })
            Assert.True(File.Exists(Path.Combine(folder, exe)), exe);
        Assert.False(File.Exists(Path.Combine(folder, "_payload_tmp.zip")));
        Assert.Equal("http://127.0.0.1:4000", File.ReadAllText(Path.Combine(folder, "server-url.txt")));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            Assert.Equal(folder, key.GetValue("InstallLocation"));
            Assert.Equal("\"" + Path.Combine(folder, "Uninstall.exe") + "\"", key.GetValue("UninstallString"));
        }
    }

    [Fact]
    public void BlankServerFallsBackToTheDefaultAndABadFolderKeepsInstallEnabled()
    {
        string folder = Helpers.NewFolder();
        List<string> boxes = new List<string>();
        Install(folder, "   ", boxes);
        Assert.Equal("http://192.168.99.222:4000", File.ReadAllText(Path.Combine(folder, "server-url.txt")));

        boxes.Clear();
        File.WriteAllText(Path.Combine(folder, "a-file"), "");
        // A path below an ordinary file can never be created as a folder, so the install must fail
        // with exactly one error box and leave the Install button enabled.
        Form form = Install(Path.Combine(folder, "a-file", "below"), "http://127.0.0.1:4000", boxes);
        Assert.Equal(new[] { "설치 오류" }, boxes);
        Assert.True(((Button)Field(form, "btnInstall")).Enabled);
    }
}
