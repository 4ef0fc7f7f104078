/*
 * Runs a single-window Windows Forms installer. Main opens the form, and its constructor lays out
 * a path box, a server box, four option check boxes, a progress bar and a status label. Clicking
 * the install button runs the whole sequence in BtnInstall_Click on the UI thread. It stops
 * running copies of the two programs, copies the embedded payload.zip into the install folder and
 * extracts it, then writes the server address to a text file. It then creates shortcuts through
 * CreateShortcut and registers an uninstall entry for the current user. Progress is shown by
 * setting fixed bar values and pumping messages between stages, and the form closes itself once
 * setup succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// Keeps the input controls as fields so the click handler can read the user's choices after the
/// constructor has built them.
/// </summary>
internal class SetupForm : Form
{
    private TextBox txtServerUrl;
    private TextBox txtInstallPath;
    private CheckBox chkDesktopApp;
    private CheckBox chkDesktopWidget;
    private CheckBox chkStartupWidget;
    private CheckBox chkLaunchNow;
    private ProgressBar progressBar;
    private Label lblStatus;
    private Button btnInstall;
    private Button btnClose;

    /// <summary>
    /// Builds every control in code, with y as a running vertical cursor so each control sits below
    /// the one before it.
    /// </summary>
    public SetupForm()
    {
        this.Text = "TELVAVAN 사내 일정·프로젝트 데스크톱 설치 마법사";
        this.Size = new Size(540, 490);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.BackColor = Color.FromArgb(248, 250, 252);
        this.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Regular);
        // Uses the icon embedded in the running executable for the window; if extraction fails,
        // the default form icon stays.
        try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Panel header = new Panel();
        header.Dock = DockStyle.Top;
        header.Height = 96;
        header.BackColor = Color.White;

        PictureBox picLogo = new PictureBox();
        picLogo.Location = new Point(24, 16);
        picLogo.Size = new Size(210, 44);
        picLogo.SizeMode = PictureBoxSizeMode.Zoom;
        try
        {
            // The logo is looked up by its manifest resource name. When it is absent the stream is
            // null and the picture box stays empty, and a decode failure is swallowed the same
            // way.
            Stream logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("telvavan-logo.png");
            if (logoStream != null)
            {
                picLogo.Image = Image.FromStream(logoStream);
            }
        }
        catch { }
        header.Controls.Add(picLogo);

        Label lblHeader = new Label();
        lblHeader.Text = "사내 일정공유 · 프로젝트 관리 · 캘린더 위젯 데스크톱 설치 패키지";
        lblHeader.Location = new Point(24, 65);
        lblHeader.Size = new Size(480, 22);
        lblHeader.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
        lblHeader.ForeColor = Color.FromArgb(71, 85, 105);
        header.Controls.Add(lblHeader);
        this.Controls.Add(header);

        // y starts below the 96-pixel header and grows after each control: path label at 114, path
        // box at 136, server label at 172, server box at 194, first check box at 232.
        int y = 114;
        // The default folder sits under the user's LocalApplicationData\Programs, which keeps the
        // install inside the current profile, matching the per-user registry key written later.
        string defaultInstall = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TELVAVAN-WorkSync");

        Label lblPath = new Label();
        lblPath.Text = "설치 경로 (Install Folder):";
        lblPath.Location = new Point(24, y);
        lblPath.Size = new Size(200, 20);
        lblPath.Font = new Font("Malgun Gothic", 9f, FontStyle.Bold);
        y += 22;
        this.Controls.Add(lblPath);

        this.txtInstallPath = new TextBox();
        this.txtInstallPath.Text = defaultInstall;
        this.txtInstallPath.Location = new Point(24, y);
        this.txtInstallPath.Size = new Size(475, 25);
        this.txtInstallPath.ReadOnly = false;
        this.Controls.Add(this.txtInstallPath);
        y += 36;

        Label lblServer = new Label();
        lblServer.Text = "사내 NAS 서버 주소 (Server URL):";
        lblServer.Location = new Point(24, y);
        lblServer.Size = new Size(260, 20);
        lblServer.Font = new Font("Malgun Gothic", 9f, FontStyle.Bold);
        y += 22;
        this.Controls.Add(lblServer);

        this.txtServerUrl = new TextBox();
        // This prefilled address is also the fallback the click handler uses when the box is left
        // blank.
        this.txtServerUrl.Text = "http://192.168.99.222:4000";
        this.txtServerUrl.Location = new Point(24, y);
        this.txtServerUrl.Size = new Size(475, 25);
        this.Controls.Add(this.txtServerUrl);
        y += 38;

        this.chkDesktopApp = new CheckBox();
        this.chkDesktopApp.Text = "바탕화면에 [TELVAVAN 사내 협업 허브] 바로가기 생성";
        this.chkDesktopApp.Location = new Point(26, y);
        this.chkDesktopApp.Size = new Size(460, 24);
        this.chkDesktopApp.Checked = true;
        this.Controls.Add(this.chkDesktopApp);
        y += 27;

        this.chkDesktopWidget = new CheckBox();
        this.chkDesktopWidget.Text = "바탕화면에 [TELVAVAN 캘린더 데스크톱 위젯] 바로가기 생성";
        this.chkDesktopWidget.Location = new Point(26, y);
        this.chkDesktopWidget.Size = new Size(460, 24);
        this.chkDesktopWidget.Checked = true;
        this.Controls.Add(this.chkDesktopWidget);
        y += 27;

        this.chkStartupWidget = new CheckBox();
        this.chkStartupWidget.Text = "Windows 시작 시 캘린더 데스크톱 위젯 자동 실행";
        this.chkStartupWidget.Location = new Point(26, y);
        this.chkStartupWidget.Size = new Size(460, 24);
        // Unlike the other options, running at Windows sign-in is off unless the user ticks it.
        this.chkStartupWidget.Checked = false;
        this.Controls.Add(this.chkStartupWidget);
        y += 27;

        this.chkLaunchNow = new CheckBox();
        this.chkLaunchNow.Text = "설치 완료 후 즉시 프로그램 실행";
        this.chkLaunchNow.Location = new Point(26, y);
        this.chkLaunchNow.Size = new Size(460, 24);
        this.chkLaunchNow.Checked = true;
        this.chkLaunchNow.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
        this.chkLaunchNow.ForeColor = Color.FromArgb(37, 99, 235);
        this.Controls.Add(this.chkLaunchNow);
        y += 34;

        this.progressBar = new ProgressBar();
        this.progressBar.Location = new Point(24, y);
        this.progressBar.Size = new Size(475, 18);
        this.progressBar.Value = 0;
        this.Controls.Add(this.progressBar);
        y += 22;

        this.lblStatus = new Label();
        this.lblStatus.Text = "[설치 시작] 버튼을 누르면 PC에 데스크톱 프로그램이 설치됩니다.";
        this.lblStatus.Location = new Point(24, y);
        this.lblStatus.Size = new Size(475, 20);
        this.lblStatus.ForeColor = Color.FromArgb(100, 116, 139);
        this.Controls.Add(this.lblStatus);
        y += 28;

        this.btnInstall = new Button();
        this.btnInstall.Text = "💿 설치 시작 (Install)";
        this.btnInstall.Location = new Point(255, y);
        this.btnInstall.Size = new Size(150, 36);
        this.btnInstall.BackColor = Color.FromArgb(37, 99, 235);
        this.btnInstall.ForeColor = Color.White;
        this.btnInstall.FlatStyle = FlatStyle.Flat;
        this.btnInstall.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
        this.btnInstall.FlatAppearance.BorderSize = 0;
        this.btnInstall.Click += new EventHandler(this.BtnInstall_Click);
        this.Controls.Add(this.btnInstall);

        this.btnClose = new Button();
        this.btnClose.Text = "닫기";
        this.btnClose.Location = new Point(415, y);
        this.btnClose.Size = new Size(84, 36);
        this.btnClose.BackColor = Color.FromArgb(226, 232, 240);
        this.btnClose.ForeColor = Color.FromArgb(51, 65, 85);
        this.btnClose.FlatStyle = FlatStyle.Flat;
        this.btnClose.FlatAppearance.BorderSize = 0;
        // Closing here ends the program without installing anything.
        this.btnClose.Click += (s, e) => this.Close();
        this.Controls.Add(this.btnClose);
    }

    /// <summary>
    /// Creates a .lnk file through the WScript.Shell COM object using late binding, so no interop
    /// assembly is referenced. Arguments are set only when non-empty, and the icon only when the
    /// file exists, so a missing icon leaves the target's own icon. Any failure, including the COM
    /// type being unavailable, is swallowed, so a shortcut that cannot be made never stops the
    /// install and the caller gets no signal.
    /// </summary>
    private void CreateShortcut(string lnkPath, string targetExe, string args, string workDir, string iconPath, string desc)
    {
        try
        {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            dynamic shell = Activator.CreateInstance(shellType);
            dynamic shortcut = shell.CreateShortcut(lnkPath);
            shortcut.TargetPath = targetExe;
            if (!string.IsNullOrEmpty(args)) shortcut.Arguments = args;
            shortcut.WorkingDirectory = workDir;
            if (File.Exists(iconPath)) shortcut.IconLocation = iconPath;
            shortcut.Description = desc;
            shortcut.Save();
        }
        catch { }
    }

    /// <summary>
    /// Every step runs synchronously on the UI thread. The button is disabled first so a second
    /// click cannot start another install. It is re-enabled only in the catch block, because on
    /// success the form closes.
    /// </summary>
    private void BtnInstall_Click(object sender, EventArgs e)
    {
        try
        {
            btnInstall.Enabled = false;
            string installPath = txtInstallPath.Text.Trim();
            string serverUrl = txtServerUrl.Text.Trim();
            // A blank server box falls back to the same address the constructor prefills.
            if (string.IsNullOrEmpty(serverUrl)) serverUrl = "http://192.168.99.222:4000";

            progressBar.Value = 15;
            lblStatus.Text = "설치 폴더 준비 중...";
            // DoEvents lets the form repaint the new progress value and status text before the
            // blocking work continues; without it the window would not update until the handler
            // returns.
            Application.DoEvents();

            try
            {
                // Running copies are killed first because their executables in the install folder
                // would be locked, and the overwriting extraction below could fail. Each kill
                // waits up to 1.5 seconds, and errors for a single process or for the whole loop
                // are ignored.
                string[] procs = { "TELVAVAN-App", "TELVAVAN-Widget" };
                foreach (var p in procs)
                {
                    Process[] pList = Process.GetProcessesByName(p);
                    foreach (var pr in pList)
                    {
                        try { pr.Kill(); pr.WaitForExit(1500); } catch { }
                    }
                }
            }
            catch { }

            // CreateDirectory also creates any missing parent folders of the chosen path.
            if (!Directory.Exists(installPath))
            {
                Directory.CreateDirectory(installPath);
            }

            // The payload is staged as a temporary file inside the install folder because
            // ZipFile.OpenRead needs a file path; it is deleted once extraction finishes.
            string tmpZip = Path.Combine(installPath, "_payload_tmp.zip");
            using (Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            {
                using (FileStream fs = File.Create(tmpZip))
                {
                    res.CopyTo(fs);
                }
            }

            progressBar.Value = 50;
            lblStatus.Text = "프로그램 파일 설치 중...";
            Application.DoEvents();

            // Entries are extracted one at a time with overwrite enabled, so reinstalling over an
            // existing copy replaces its files. Each entry's parent folder is created first.
            // Entries with an empty Name are folder entries, whose FullName ends in a slash, so
            // they only get their directory created.
            using (ZipArchive archive = ZipFile.OpenRead(tmpZip))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string entryPath = Path.Combine(installPath, entry.FullName);
                    string dir = Path.GetDirectoryName(entryPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        entry.ExtractToFile(entryPath, true);
                    }
                }
            }
            if (File.Exists(tmpZip)) File.Delete(tmpZip);

            // WriteAllText replaces any address saved by an earlier install with the one chosen
            // now.
            File.WriteAllText(Path.Combine(installPath, "server-url.txt"), serverUrl);

            progressBar.Value = 80;
            lblStatus.Text = "바탕화면 및 시작 메뉴 바로가기 생성 중...";
            Application.DoEvents();

            string appExe = Path.Combine(installPath, "TELVAVAN-App.exe");
            string widgetExe = Path.Combine(installPath, "TELVAVAN-Widget.exe");
            string uninstExe = Path.Combine(installPath, "Uninstall.exe");
            string iconPath = Path.Combine(installPath, "telvavan.ico");

            // Desktop shortcuts depend on their check boxes. The startup shortcut goes into the
            // user's Startup folder, passing --widget so the widget starts at sign-in.
            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (chkDesktopApp.Checked)
            {
                CreateShortcut(Path.Combine(desktopDir, "TELVAVAN 사내 협업 허브.lnk"), appExe, "", installPath, iconPath, "TELVAVAN 사내 일정공유 및 프로젝트 관리");
            }
            if (chkDesktopWidget.Checked)
            {
                CreateShortcut(Path.Combine(desktopDir, "TELVAVAN 캘린더 위젯.lnk"), widgetExe, "--widget", installPath, iconPath, "TELVAVAN 사내 캘린더 데스크톱 위젯");
            }
            if (chkStartupWidget.Checked)
            {
                string startupDir = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                CreateShortcut(Path.Combine(startupDir, "TELVAVAN 캘린더 위젯.lnk"), widgetExe, "--widget", installPath, iconPath, "TELVAVAN 사내 캘린더 데스크톱 위젯");
            }

            // Start-menu shortcuts are made on every install, regardless of the check boxes, in a
            // subfolder of the user's Programs folder that is created if missing.
            string progsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TELVAVAN");
            if (!Directory.Exists(progsDir)) Directory.CreateDirectory(progsDir);
            CreateShortcut(Path.Combine(progsDir, "TELVAVAN 사내 협업 허브.lnk"), appExe, "", installPath, iconPath, "TELVAVAN 사내 협업 허브");
            CreateShortcut(Path.Combine(progsDir, "TELVAVAN 캘린더 위젯.lnk"), widgetExe, "--widget", installPath, iconPath, "TELVAVAN 캘린더 위젯");
            CreateShortcut(Path.Combine(progsDir, "TELVAVAN 프로그램 제거.lnk"), uninstExe, "", installPath, iconPath, "TELVAVAN 제거");

            try
            {
                // Writing under the current user's Uninstall key lists the program in that user's
                // installed-programs list. UninstallString is quoted because the path may contain
                // spaces, and NoModify and NoRepair set as DWORD 1 hide those options. Any failure
                // here is ignored, so the install still reports success.
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TELVAVAN_WorkSync"))
                {
                    regKey.SetValue("DisplayName", "TELVAVAN 사내 일정·프로젝트 협업 허브");
                    regKey.SetValue("DisplayIcon", iconPath);
                    regKey.SetValue("Publisher", "TELVAVAN");
                    regKey.SetValue("DisplayVersion", "1.2.0");
                    regKey.SetValue("InstallLocation", installPath);
                    regKey.SetValue("UninstallString", "\"" + uninstExe + "\"");
                    regKey.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    regKey.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch { }

            progressBar.Value = 100;
            lblStatus.Text = "✅ 설치가 완료되었습니다!";
            lblStatus.ForeColor = Color.FromArgb(5, 150, 105);

            // The message box is modal, so launching below waits until the user dismisses it.
            MessageBox.Show("TELVAVAN 사내 일정·프로젝트 데스크톱 프로그램 설치가 완료되었습니다!\n바탕화면의 바로가기 아이콘으로 언제든 실행하실 수 있습니다.",
                "TELVAVAN 설치 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // The widget starts only if its desktop shortcut was also chosen and its executable
            // exists. UseShellExecute starts each program through the shell as a separate process.
            if (chkLaunchNow.Checked)
            {
                if (chkDesktopWidget.Checked && File.Exists(widgetExe))
                {
                    ProcessStartInfo psw = new ProcessStartInfo();
                    psw.FileName = widgetExe;
                    psw.Arguments = "--widget";
                    psw.WorkingDirectory = installPath;
                    psw.UseShellExecute = true;
                    System.Diagnostics.Process.Start(psw);
                }
                if (File.Exists(appExe))
                {
                    ProcessStartInfo psa = new ProcessStartInfo();
                    psa.FileName = appExe;
                    psa.WorkingDirectory = installPath;
                    psa.UseShellExecute = true;
                    System.Diagnostics.Process.Start(psa);
                }
            }
            // Closing the only form ends Application.Run and so exits the setup process.
            this.Close();
        }
        catch (Exception ex)
        {
            // Any step that throws lands here, for example an unwritable folder or a failing
            // extraction. The button is re-enabled so the user can change the path and retry,
            // while files already written stay in place.
            btnInstall.Enabled = true;
            MessageBox.Show("설치 중 오류가 발생했습니다:\n" + ex.Message, "설치 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The single-threaded apartment is needed for Windows Forms and for the shell COM object used
    /// to create shortcuts.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // This must run before any window is created, so it comes ahead of constructing the form.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }
}
