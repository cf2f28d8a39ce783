/*
 * Runs the uninstall script against a throwaway home folder and checks that it removes the tunnel
 * state, the desktop shortcut and the app folder it runs from. The test builds that layout under a
 * temp directory, copies the script next to the app, runs it with PowerShell and compares which of
 * the three paths still exist.
 */
using System.Diagnostics;

namespace MelsaNia.Tests;

public class UninstallTests
{
    [Fact]
    public void UninstallEndsTheTunnelAndRemovesTheApp()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        // Creates the folder (and any missing parents) under the fake home and returns its full
        // path, so each layout line both builds and locates a folder.
        string Folder(string path) => Directory.CreateDirectory(Path.Combine(home, path)).FullName;
        var app = Folder(".local/share/Programs/MelsaNia");
        var tunnel = Path.Combine(Folder(".local/share/MelsaNia"), "tunnel.json");
        var shortcut = Path.Combine(Folder("Desktop"), "MelsaNia.lnk");
        File.WriteAllText(tunnel, "{}");
        File.WriteAllText(shortcut, "");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Uninstall-MelsaNia.ps1"), Path.Combine(app, "Uninstall-MelsaNia.ps1"));
        // HOME points the script at the temp tree instead of the real user profile.
        var start = new ProcessStartInfo("pwsh", ["-NoProfile", "-File", Path.Combine(app, "Uninstall-MelsaNia.ps1")]) { RedirectStandardError = true, Environment = { ["HOME"] = home } };
        // Without XDG_DATA_HOME the data folder falls back to HOME/.local/share, which is where
        // the tunnel file was written.
        start.Environment.Remove("XDG_DATA_HOME");
        // Stderr is read to the end before waiting, so a full stderr pipe cannot stall the script
        // while the test waits for it to exit.
        using (var pwsh = Process.Start(start)!) { pwsh.StandardError.ReadToEnd(); pwsh.WaitForExit(); }
        Assert.Equal((false, false, false), (File.Exists(tunnel), File.Exists(shortcut), Directory.Exists(app)));
        Directory.Delete(home, true);
    }
}
