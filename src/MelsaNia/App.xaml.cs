/*
 * Starts the WPF app in one of two modes: when the arguments are exactly "--tunnel" and one value,
 * it awaits TunnelHost.Run with that value and exits; otherwise it opens the desktop window,
 * allowing only one instance per session.
 */
using System.Threading;
using System.Windows;

namespace MelsaNia;

public partial class App : Application
{
    private Mutex? mutex;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length == 2 && e.Args[0] == "--tunnel")
        {
            await TunnelHost.Run(e.Args[1]);
            Shutdown();
            return;
        }
        // The mutex stays held until OnExit disposes it, so a second launch gets first as false,
        // shows a message and shuts down.
        mutex = new Mutex(true, @"Local\MelsaNia.Desktop", out bool first);
        if (!first)
        {
            MessageBox.Show("MelsaNia уже запущен. Откройте его значок рядом с часами.\nMad Space is running in the system tray.", "MelsaNia");
            Shutdown();
            return;
        }
        var window = new MainWindow(null);
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        mutex?.Dispose();
        base.OnExit(e);
    }
}
