using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CalviNix.Core;
using CalviNix.Core.Tests;

[assembly: AvaloniaTestApplication(typeof(CalviNix.App.Tests.AppTestKit))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalviNix.App.Tests;

/// <summary>The app under the headless platform, and the steps tests take through its window.</summary>
public static class AppTestKit
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Crash logs of the test run go to a temporary folder, not the user's.</summary>
    [ModuleInitializer]
    internal static void UseTempDataDir() =>
        Environment.SetEnvironmentVariable("CALVINIX_DATA_DIR", Directory.CreateTempSubdirectory("calvinix-app-tests-").FullName);

    public static string NewDataDir() => Directory.CreateTempSubdirectory("calvinix-").FullName;

    public static string SpeechWav => Path.Combine(AppContext.BaseDirectory, "speech.wav");

    /// <summary>Services on <paramref name="dataDir"/> against <paramref name="url"/>, signed in with <paramref name="token"/>.</summary>
    public static AppServices Services(string url, string? token = null, string? dataDir = null)
    {
        SubscriptionCatalog.ResetDynamic();
        SubscriptionCatalog.ResetPersonalOffer();
        var svc = AppServices.Create(dataDir ?? NewDataDir(), url, SpeechWav);
        if (token is not null) svc.Tokens.SaveToken(token);
        LocBootstrap.Initialize(svc.Settings);
        return svc;
    }

    /// <summary>Shows the window and waits for its first load (plans rendered, profile read when signed in).</summary>
    public static async Task<MainWindow> OpenAsync(AppServices svc)
    {
        var w = new MainWindow(svc);
        w.Show();
        var signedIn = svc.Tokens.GetToken() is not null;
        await Until(() => Get<ItemsControl>(w, "PlansList").ItemCount == 4
                          && (signedIn ? Get<Button>(w, "SignOutButton").IsVisible : Get<Grid>(w, "LoginOverlay").IsVisible));
        return w;
    }

    public static T Get<T>(Window w, string name) where T : Control => w.FindControl<T>(name)
        ?? throw new InvalidOperationException("no control " + name);

    public static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Click(Window w, string name) => Click(Get<Button>(w, name));

    /// <summary>The mic button's own button, as a user presses it.</summary>
    public static void ClickMic(MainWindow w) =>
        Click(Get<Controls.BigMicButton>(w, "MicButton").FindControl<Button>("Btn")!);

    /// <summary>The plan cards the premium page shows.</summary>
    public static List<PlanItem> Plans(MainWindow w) => ((IEnumerable<PlanItem>)Get<ItemsControl>(w, "PlansList").ItemsSource!).ToList();

    /// <summary>The button showing <paramref name="text"/> (a button without a name).</summary>
    public static Button ButtonWithText(Visual root, string text) =>
        root.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == text)
        ?? throw new InvalidOperationException("no button " + text + " among: " + string.Join(" | ", root.GetVisualDescendants().OfType<Button>().Select(b => b.Content?.ToString())));

    public static async Task Until(Func<bool> condition, int timeoutMs = 20000,
        [CallerArgumentExpression(nameof(condition))] string what = "")
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("not met in time: " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(40);
        }
    }

    /// <summary>Lets real time pass while the dispatcher keeps running (the WAV microphone plays in real time).</summary>
    public static async Task Wait(int ms)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>A signed-in user with a paid monthly plan.</summary>
    public static async Task<string> PaidUserAsync(StubServerFixture stub)
    {
        var (token, _) = await stub.SignInAsync();
        await stub.PayAsync(token);
        return token;
    }
}
