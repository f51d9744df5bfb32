/*
 * Starts the desktop app: CrashLog is installed first, Velopack handles its hook runs, the
 * calvinix URI scheme is registered, and Avalonia starts only if this process becomes the primary
 * instance.
 */
using System;
using Avalonia;
using CalviNix.Platform.Windows;
using Velopack;

namespace CalviNix.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        CrashLog.Install();
        try
        {
            // Must run FIRST: handles Velopack hook callbacks (install/update/uninstall/
            // obsolete) before the window opens.
            VelopackApp.Build().Run();

            // A failed scheme registration is only logged and does not stop startup.
            try { WindowsUriScheme.Register("calvinix"); } catch (Exception ex) { CrashLog.Write("UriScheme.Register", ex); }

            // Returns without opening a window when TryBecomePrimary reports false.
            if (!SingleInstance.TryBecomePrimary(args)) return;

            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            CrashLog.Write("Main", ex);
            // Rethrows after logging, so the failure still ends the process.
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
