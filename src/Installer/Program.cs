/*
 * Shows a small window and, once it is visible, installs the app from a zip embedded as the
 * manifest resource "payload.zip". It picks a writable folder with 500 MB free, extracts into a
 * temporary sibling folder, moves any existing install aside as ".previous" and moves the new
 * folder into place. It then creates desktop and Start menu shortcuts, writes a per-user uninstall
 * registry entry, deletes the backup and optionally starts the app. Any exception sets exit code 1
 * and shows its message, and removal of the temporary folder is always attempted.
 */
namespace MelsaNia.Installer;
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The "--no-launch" argument anywhere on the command line suppresses starting the app
        // after installation.
        Application.Run(new InstallWindow(!args.Contains("--no-launch")));
    }
}

internal sealed class InstallWindow : Form
{
    private readonly bool launch;
    private readonly Label status = new() { AutoSize = false, Text = "Установка MelsaNia…",
        Font = new Font("Segoe UI", 13), ForeColor = Color.FromArgb(104, 105, 126), Location = new(32, 88), Size = new(450, 40) };
    private readonly ProgressBar progress = new() { Location = new(32, 146), Size = new(440, 8), Style = ProgressBarStyle.Marquee };
    public InstallWindow(bool launch)
    {
        this.launch = launch;
        Text = "MelsaNia"; ClientSize = new(504, 200); StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; BackColor = Color.FromArgb(247,245,255);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        Controls.Add(new Label { Text = "MELSANIA", Font = new Font("Segoe UI", 24, FontStyle.Bold), ForeColor = Color.FromArgb(112,80,245), AutoSize = true, Location = new(27,28) });
        Controls.Add(status); Controls.Add(progress);
        // Starting work on Shown puts the window on screen first, and awaiting keeps the UI
        // responsive while extraction runs on a worker thread.
        Shown += async (_, _) => await Install();
    }

    private async Task Install()
    {
        // Declared before the try so that finally can still reach temp if an early step throws.
        var temp = ""; var target = ""; var backup = "";
        // A Russian UI language selects Russian messages, and every other language gets English.
        var ru = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
        try
        {
            // Installation is refused while a process with this name runs, because its folder is
            // about to be moved.
            if (Process.GetProcessesByName("MelsaNia").Length > 0) throw new Exception(ru ? "Сначала выберите «Выйти» в меню MelsaNia рядом с часами." : "Quit MelsaNia from its system tray menu before updating.");
            target = ChooseLocation(ru);
            backup = target + ".previous";
            // The temporary folder sits beside target so that the later Directory.Move stays on
            // one volume, since that call cannot move across volumes.
            temp = Path.Combine(Path.GetDirectoryName(target)!, ".MelsaNia-Setup-" + Guid.NewGuid().ToString("N"));
            status.Font = new Font("Segoe UI", 10F); status.Text = (ru ? "Установка в " : "Installing to ") + target;
            await Task.Run(() =>
            {
                Directory.CreateDirectory(temp);
                using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")!)
                using (var archive = new ZipArchive(source)) archive.ExtractToDirectory(temp);
                // The archive must hold this top-level folder with MelsaNia.exe inside, or the
                // install aborts before any existing files are touched.
                var extracted = Path.Combine(temp, "MelsaNia-Windows-1.0.2");
                if (!File.Exists(Path.Combine(extracted, "MelsaNia.exe"))) throw new InvalidDataException();
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A stale backup is cleared, the current install becomes the backup, and if moving
                // the new folder in fails, the backup is moved back.
                if (Directory.Exists(backup)) Directory.Delete(backup, true);
                if (Directory.Exists(target)) Directory.Move(target, backup);
                try { Directory.Move(extracted, target); } catch { if (Directory.Exists(backup)) Directory.Move(backup, target); throw; }
            });
            // The WScript.Shell COM object is late-bound through dynamic and runs on the STA UI
            // thread.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
            { dynamic shortcut = shell.CreateShortcut(Path.Combine(folder, "MelsaNia.lnk"));
              shortcut.TargetPath = Path.Combine(target, "MelsaNia.exe"); shortcut.WorkingDirectory = target; shortcut.Description = "MelsaNia VPN"; shortcut.IconLocation = Path.Combine(target, "MelsaNia.exe") + ",0"; shortcut.Save(); }

            // The uninstall entry lives under HKCU, so no elevation is needed, and it uninstalls
            // by running a PowerShell script from the installed folder.
            using var uninstall = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MelsaNia")!;
            uninstall.SetValue("DisplayName", "MelsaNia"); uninstall.SetValue("DisplayVersion", "1.0.2"); uninstall.SetValue("Publisher", "MelsaNia");
            uninstall.SetValue("InstallLocation", target); uninstall.SetValue("DisplayIcon", Path.Combine(target, "MelsaNia.exe"));
            uninstall.SetValue("UninstallString", $"powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"{Path.Combine(target, "Uninstall-MelsaNia.ps1")}\"");
            uninstall.SetValue("NoModify", 1); uninstall.SetValue("NoRepair", 1);
            // The backup is deleted only after the shortcuts and registry writes succeed, and a
            // leftover backup is cleared on the next run.
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            if (launch) Process.Start(new ProcessStartInfo(Path.Combine(target, "MelsaNia.exe")) { UseShellExecute = true, WorkingDirectory = target });
            Close();
        }
        catch (Exception ex) { Environment.ExitCode = 1; MessageBox.Show(ex.Message, "MelsaNia", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); Close(); }
        finally { try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { } }
    }

    private static string ChooseLocation(bool ru)
    {
        using var uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MelsaNia");
        var existing = uninstall?.GetValue("InstallLocation") as string;
        var user = Environment.UserName;
        var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MelsaNia");
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(existing)) candidates.Add(existing);
        candidates.Add(fallback);
        candidates.AddRange(DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed && d.AvailableFreeSpace >= 500L * 1048576).OrderByDescending(d => d.AvailableFreeSpace).Select(d => Path.Combine(d.RootDirectory.FullName, "MelsaNiaApps", user, "MelsaNia")));
        foreach (var candidate in candidates.Distinct())
        {
            try
            {
                var root = Path.GetPathRoot(candidate)!;
                // The check repeats here because the first two candidates were not filtered by
                // free space.
                if (new DriveInfo(root).AvailableFreeSpace < 500L * 1048576) continue;
                var directory = Path.GetDirectoryName(candidate)!;
                Directory.CreateDirectory(directory);
                // Writability is probed in the parent folder, because the candidate itself is
                // later replaced by a move.
                var marker = Path.Combine(directory, ".melsania-write-" + Guid.NewGuid().ToString("N"));
                using (File.Create(marker)) { }
                File.Delete(marker);
                return candidate;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        throw new IOException(ru ? "Для установки нужно 500 МБ свободного места на доступном диске." : "Installation needs 500 MB of free space on a writable drive.");
    }
}
