/*
 * Runs the VPN across two processes: Start writes the xray config to tunnel.json under
 * LocalApplicationData, relaunches this executable elevated with --tunnel and polls for the Up
 * adapter named MelsaNia, while TunnelHost, in that child, starts xray.exe, routes IPv4 into the
 * adapter and lives while the file exists.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace MelsaNia;

/// The VPN as the app sees it: the elevated helper (`MelsaNia.exe --tunnel file`) that keeps Xray-core running.
public class Tunnel
{
    Process? helper;
    string? file;
    public event Action? Exited;

    public static NetworkInterface? Interface => NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == "MelsaNia" && n.OperationalStatus == OperationalStatus.Up);

    public virtual async Task<bool> Start(string config)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelsaNia");
        Directory.CreateDirectory(folder);
        file = Path.Combine(folder, "tunnel.json");
        await File.WriteAllTextAsync(file, config);
        // The runas verb asks Windows to elevate; a declined prompt makes Process.Start throw,
        // which Toggle shows in Error.
        var process = helper = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--tunnel \"{file}\"") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })!;
        // No timeout here: the loop ends when the adapter appears or the helper exits, and the
        // host gives up after about 20 s without one.
        while (!process.HasExited)
        {
            if (Interface != null) { _ = Watch(process); return true; }
            await Task.Delay(250);
        }
        helper = null;
        process.Dispose();
        return false;
    }

    async Task Watch(Process process)
    {
        await process.WaitForExitAsync();
        process.Dispose();
        // Stop nulls helper before the exit, so Exited fires only for an exit of the current
        // helper that Stop did not cause.
        if (process == helper) { helper = null; Exited?.Invoke(); }
    }

    /// Removing the config file tells the helper to end.
    public virtual async Task Stop()
    {
        var process = helper;
        helper = null;
        if (file != null && File.Exists(file)) File.Delete(file);
        if (process != null) await process.WaitForExitAsync();
    }
}

/// `MelsaNia.exe --tunnel file`, elevated: runs xray.exe from the app's folder and routes IPv4 into its TUN interface.
public static class TunnelHost
{
    public static async Task Run(string file)
    {
        using var xray = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "xray.exe"), $"run -c \"{file}\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory })!;
        try
        {
            // Waits up to 100 × 200 ms = 20 s for xray's adapter.
            for (var i = 0; i < 100 && Tunnel.Interface == null && !xray.HasExited; i++) await Task.Delay(200);
            if (Tunnel.Interface == null) return;
            foreach (var command in new[] {
                "interface ipv4 set address name=MelsaNia source=static address=172.19.0.1 mask=255.255.255.252",
                "interface ipv4 set dnsservers name=MelsaNia source=static address=1.1.1.1 validate=no",
                "interface ipv4 add route prefix=0.0.0.0/1 interface=MelsaNia nexthop=0.0.0.0 metric=1 store=active",
                "interface ipv4 add route prefix=128.0.0.0/1 interface=MelsaNia nexthop=0.0.0.0 metric=1 store=active" })
                Process.Start(new ProcessStartInfo("netsh", command) { UseShellExecute = false, CreateNoWindow = true })!.WaitForExit();
            while (File.Exists(file) && !xray.HasExited) await Task.Delay(500);
        }
        finally { if (!xray.HasExited) xray.Kill(); }
    }
}
