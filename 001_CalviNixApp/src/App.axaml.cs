/*
 * Starts the desktop app: it builds shared services, sets up localization, runs the startup update
 * check, then creates the main window and a tray icon whose menu toggles recording, reopens the
 * window or quits. Closing the window only hides it while a tray icon exists and the window does
 * not ask to quit; otherwise the close shuts the app down. A quit analytics event is sent once,
 * tagged with whether the window, the tray menu or something else ended the app. If tray setup
 * throws, the app instead exits when the main window closes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;

namespace CalviNix.App;

public class App : Avalonia.Application
{
    private Avalonia.Controls.TrayIcon? _tray;
    // Services are built once and passed into MainWindow.
    private AppServices? _services;
    /// <summary>
    /// Both ShutdownRequested and Exit call TrackQuit, so this flag keeps the quit event to a
    /// single send.
    /// </summary>
    private bool _quitTracked;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Keep the app alive when the main window is closed — we minimize
            // to tray instead, so without this Avalonia would tear down the
            // whole process (including the tray icon) on window close.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var services = AppServices.Create();
            _services = services;

            // Initialize localization from the user's language setting.
            LocBootstrap.Initialize(services.Settings);

            AppUpdateDetector.RunOnStartup(services.KeyValueStore, services.Analytics, AppServices.AppVersion);

            var window = new MainWindow(services);
            desktop.MainWindow = window;
            window.Closing += (_, e) =>
            {
                // With no tray, hiding would leave no way to reopen the window, so the close goes
                // on to shutdown.
                if (_tray != null && !window.ShouldQuitOnClose)
                {
                    e.Cancel = true;
                    window.Hide();
                }
                else
                {
                    // Set before Shutdown so TrackQuit, run from the shutdown events, reports this
                    // source.
                    _quitSource = "window";
                    desktop.Shutdown();
                }
            };

            // Both events are hooked so the quit is recorded on any path out of the app.
            desktop.ShutdownRequested += (_, _) => TrackQuit();
            desktop.Exit += (_, _) => TrackQuit();

            // Runs before Show so _tray is already set, or left null on failure, when the first
            // close can happen.
            SetupTray(desktop, window);
            window.Show();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Stays "system" when neither the window close nor the tray menu started the shutdown.
    /// </summary>
    private string _quitSource = "system";

    private void TrackQuit()
    {
        if (_quitTracked) return;
        _quitTracked = true;
        try
        {
            // Exceptions from analytics are swallowed so a failed send does not disturb shutdown.
            _services?.Analytics.Track("app_quit", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["source"] = _quitSource
            });
        }
        catch { /* best-effort */ }
    }

    private void SetupTray(IClassicDesktopStyleApplicationLifetime desktop, MainWindow window)
    {
        try
        {
            var startRecordItem = new NativeMenuItem { Header = "Начать запись" };
            startRecordItem.Click += (_, _) => window.ToggleRecordingFromTray();

            var showItem = new NativeMenuItem { Header = "Открыть Диктон" };
            showItem.Click += (_, _) => ShowWindow(window);

            var quitItem = new NativeMenuItem { Header = "Выход" };
            quitItem.Click += (_, _) =>
            {
                _quitSource = "tray";
                desktop.Shutdown();
            };

            var menu = new NativeMenu();
            menu.Add(startRecordItem);
            menu.Add(showItem);
            menu.Add(quitItem);
            // Refreshes the first item's label each time the menu needs updating, so it matches
            // the current recording state.
            menu.NeedsUpdate += (_, _) =>
            {
                startRecordItem.Header = window.IsRecordingNow ? "Остановить запись" : "Начать запись";
            };

            _tray = new TrayIcon
            {
                ToolTipText = "Диктон — голосовой ввод",
                IsVisible = true,
                Menu = menu
            };
            _tray.Clicked += (_, _) => ShowWindow(window);

            try
            {
                // A failed icon load is ignored and the tray keeps working without this image.
                _tray.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://CalviNix.App/Assets/bee_icon.png")));
            }
            catch { }

            // Attaches the tray to the application; until then it is not shown.
            TrayIcon.SetIcons(this, new TrayIcons { _tray });
        }
        catch
        {
            // Native tray can be unavailable on some Wine/headless setups.
            // Keep the app visible in that case instead of disappearing into
            // a tray icon that never materializes.
            _tray = null;
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
    }

    private static void ShowWindow(Avalonia.Controls.Window window)
    {
        window.Show();
        // Restores a minimized window before activating it, so it comes back on screen.
        window.WindowState = WindowState.Normal;
        window.Activate();
    }
}
