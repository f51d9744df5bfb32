/*
 * Smoke tests for the main window shell and the single-instance deep-link handoff. The first test
 * opens a window, checks that every control the code looks up by name exists, dismisses the
 * sign-in overlay and clicks each navigation button, requiring exactly one page to be visible
 * after each click. The second test makes the test process the primary instance and starts the app
 * DLL as a second process with a deep link. That process must exit with code 0, and the link must
 * reach SingleInstance.OnUrl in the test process.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CalviNix.Core.Tests;
using static CalviNix.App.Tests.AppTestKit;

namespace CalviNix.App.Tests;

[Collection("stub")]
public class ShellTests
{
    private readonly StubServerFixture _stub;

    public ShellTests(StubServerFixture stub) => _stub = stub;

    [AvaloniaFact]
    public async Task WindowFromServicesHasItsPagesAndNamedControls()
    {
        var w = await OpenAsync(Services(_stub.Url));
        // FindControl returns null for a name missing from the window, so any renamed control in
        // this list fails the test.
        foreach (var name in new[]
                 {
                     "StatusLabel", "MicButton", "RetryEntryButton", "ResultText", "EditorTitle", "EditEntryButton", "HistoryGroups",
                     "HistoryEmpty", "LoadMoreButton", "StatCards", "WeeklyProgress", "WeeklyGoalLabel", "WordCountLabel",
                     "InsightsUpdatedLabel", "InsightsEmpty", "InsightsStatCards", "HeatmapGrid", "CategoryBars", "WordTags", "PlansList",
                     "BuyButtonLabel", "ConfirmTitle", "ConfirmMessage", "ConfirmOkBtn", "ConfirmCancelBtn", "ConfirmOverlay",
                 })
            Assert.NotNull(w.FindControl<Control>(name));

        // A new user meets the sign-in screen and may put it off.
        Assert.True(Get<Grid>(w, "LoginOverlay").IsVisible);
        // ButtonWithText finds the button by its content. This one puts off sign-in without
        // signing in.
        Click(ButtonWithText(w, "Позже"));
        Assert.False(Get<Grid>(w, "LoginOverlay").IsVisible);
        // Even with no history, the home page shows four stat cards, while the empty-history text
        // stays visible.
        Assert.Equal(4, Get<ItemsControl>(w, "StatCards").ItemCount);
        Assert.True(Get<TextBlock>(w, "HistoryEmpty").IsVisible);

        foreach (var (nav, page) in new[] { ("NavInsights", "InsightsPage"), ("NavPremium", "PremiumPage"), ("NavSettings", "SettingsPage"), ("NavHome", "HomePage") })
        {
            Click(w, nav);
            Assert.True(Get<ScrollViewer>(w, page).IsVisible);
            // After each click exactly one of the four pages may be visible, and the clicked
            // button carries the "nav-active" class.
            Assert.Equal(1, new[] { "HomePage", "InsightsPage", "PremiumPage", "SettingsPage" }.Count(p => Get<ScrollViewer>(w, p).IsVisible));
            Assert.Contains("nav-active", Get<Button>(w, nav).Classes);
        }
        Assert.StartsWith("Купить за 790", Get<TextBlock>(w, "BuyButtonLabel").Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task SecondStartForwardsItsDeepLinkToTheFirst()
    {
        // The test process has to hold the primary role. Otherwise the child would become primary
        // and forward nothing, so the test fails at once instead.
        if (!SingleInstance.TryBecomePrimary(Array.Empty<string>())) throw new InvalidOperationException("another CalviNix runs");
        string? received = null;
        SingleInstance.OnUrl = url => received = url;
        var dll = Path.Combine(AppContext.BaseDirectory, "CalviNix.App.dll");
        var psi = new ProcessStartInfo("dotnet") { ArgumentList = { dll, "calvinix://oauth/vk?access_token=t&user_id=1" } };
        // The child gets its own fresh data directory through the environment.
        psi.Environment["CALVINIX_DATA_DIR"] = NewDataDir();
        using var second = Process.Start(psi)!;
        // The second process has up to 30 seconds to start, forward the URL and exit.
        await Until(() => second.HasExited, 30000);
        Assert.Equal(0, second.ExitCode);
        await Until(() => received is not null);
        Assert.Equal("calvinix://oauth/vk?access_token=t&user_id=1", received);
        // Clearing the static handler keeps later tests from receiving this test's callbacks.
        SingleInstance.OnUrl = null;
    }
}
