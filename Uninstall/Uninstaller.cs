/*
 * Asks the user to confirm removal, then stops the app's processes and deletes its shortcuts,
 * Start menu folder and per-user uninstall registry entry. A hidden cmd.exe then deletes the
 * folder this program runs from. Errors in every step before that are swallowed, so the completion
 * message always appears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

class Uninstaller {
    [STAThread]
    static void Main() {
        DialogResult dialog = MessageBox.Show("TELVAVAN 사내 일정·프로젝트 협업 프로그램을 제거하시겠습니까?", "TELVAVAN 프로그램 제거",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer but Yes exits with nothing changed.
        if (dialog != DialogResult.Yes) return;

        try {
            foreach (string name in new string[] { "TELVAVAN-App", "TELVAVAN-Widget" }) {
                foreach (Process process in Process.GetProcessesByName(name)) {
                    // Waiting up to 1.5 seconds per process lets it release its files before they
                    // are deleted.
                    try { process.Kill(); process.WaitForExit(1500); } catch { }
                }
            }
        } catch { }

        // Each deletion has its own try, so one that fails does not skip the steps after it.
        try {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            foreach (string shortcut in new string[] { Path.Combine(desktop, "TELVAVAN 사내 협업 허브.lnk"), Path.Combine(desktop, "TELVAVAN 캘린더 위젯.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "TELVAVAN 캘린더 위젯.lnk") }) {
                try { if (File.Exists(shortcut)) File.Delete(shortcut); } catch { }
            }
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TELVAVAN");
            try { if (Directory.Exists(startMenu)) Directory.Delete(startMenu, true); } catch { }
            // Passing false means a missing key is not an error, so a second run does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TELVAVAN_WorkSync", false);
        } catch { }

        // The trailing backslash is trimmed later so it cannot escape the closing quote.
        string target = AppDomain.CurrentDomain.BaseDirectory;
        MessageBox.Show("TELVAVAN 데스크톱 프로그램이 제거되었습니다.", "TELVAVAN 제거 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
        ProcessStartInfo info = new ProcessStartInfo();
        info.FileName = "cmd.exe";
        // Two pings take about a second, which gives this process time to exit before rmdir
        // removes its folder and executable.
        info.Arguments = @"/C ping 127.0.0.1 -n 2 > nul & rmdir /s /q """ + target.TrimEnd('\\') + @"""";
        info.WindowStyle = ProcessWindowStyle.Hidden;
        info.CreateNoWindow = true;
        info.UseShellExecute = false;
        Process.Start(info);
    }
}
