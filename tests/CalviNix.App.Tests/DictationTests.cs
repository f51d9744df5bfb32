/*
 * Runs dictation end to end in the headless main window against the shared stub server. Each test
 * opens the window on fresh services and drives it by mic clicks, hotkey events or direct
 * injection calls. The dispatcher keeps running while the WAV microphone plays in real time.
 * Outcomes are read from the history store, the status and result controls, and the clipboard or
 * injection result.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CalviNix.Core;
using CalviNix.Core.Tests;
using static CalviNix.App.Tests.AppTestKit;

namespace CalviNix.App.Tests;

/// <summary>
/// Every class in the stub collection gets the same StubServerFixture, so users and failure
/// counters set here remain for later tests.
/// </summary>
[Collection("stub")]
public class DictationTests
{
    private readonly StubServerFixture _stub;

    public DictationTests(StubServerFixture stub) => _stub = stub;

    /// <summary>
    /// A new stub user pays for the monthly plan first, so OpenAsync waits for the signed-in
    /// window, not the login overlay.
    /// </summary>
    private async Task<(MainWindow W, AppServices Svc)> OpenPaidAsync()
    {
        var svc = Services(_stub.Url, await PaidUserAsync(_stub));
        return (await OpenAsync(svc), svc);
    }

    private static async Task RecordAsync(MainWindow w, AppServices svc, int ms)
    {
        var before = svc.History.Count();
        ClickMic(w);
        Assert.True(svc.Recorder.IsRecording);
        await Wait(ms);
        ClickMic(w);
        // Waiting for a new row, a stopped recorder and a status past the recognising text means
        // the checks that follow see the finished state.
        await Until(() => svc.History.Count() > before && !svc.Recorder.IsRecording && Get<TextBlock>(w, "StatusLabel").Text != "Распознаю…");
    }

    [AvaloniaFact]
    public async Task PaidUserDictatesIntoHistoryAndTheClipboard()
    {
        var (w, svc) = await OpenPaidAsync();
        await RecordAsync(w, svc, 2300);
        var entry = svc.History.GetRecent(1).Single();
        Assert.Equal(DictationStatus.Ok, entry.Status);
        Assert.Contains("little", entry.Text);
        Assert.Null(entry.AudioPath);
        Assert.Equal(entry.Text, Get<TextBox>(w, "ResultText").Text);
        Assert.Equal("Готово!", Get<TextBlock>(w, "StatusLabel").Text);
        Assert.Equal(entry.Text, await w.Clipboard!.GetTextAsync());
        // The headless window has no focused text field, so injection reports that, while the text
        // still reaches the clipboard as asserted above.
        Assert.Equal(InjectionResultKind.NoFocusedTextField, w.LastInjection!.Kind);
        Assert.Equal(1, Get<ItemsControl>(w, "HistoryGroups").ItemCount);
        w.Close();
    }

    [AvaloniaFact]
    public async Task UnpaidUserIsStoppedAtTheGate()
    {
        var (token, _) = await _stub.SignInAsync();
        var svc = Services(_stub.Url, token);
        var w = await OpenAsync(svc);
        ClickMic(w);
        // The user is signed in but has not paid: the mic click is refused before any recording,
        // and no history row is written.
        Assert.False(svc.Recorder.IsRecording);
        Assert.Equal("Оформите подписку, чтобы пользоваться диктовкой.", Get<TextBlock>(w, "StatusLabel").Text);
        Assert.Equal(0, svc.History.Count());

        // With the token cleared, the same click opens the login overlay instead.
        svc.Tokens.ClearToken();
        ClickMic(w);
        Assert.True(Get<Grid>(w, "LoginOverlay").IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public async Task TooShortClipStoresItsDropStatus()
    {
        var (w, svc) = await OpenPaidAsync();
        await RecordAsync(w, svc, 300);
        var entry = svc.History.GetRecent(1).Single();
        Assert.Equal((DictationStatus.TooShort, (string?)null), (entry.Status, entry.AudioPath));
        Assert.Equal("Слишком короткая — удерживай клавишу дольше.", Get<TextBlock>(w, "StatusLabel").Text);
        Assert.False(Get<Button>(w, "RetryEntryButton").IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public async Task RetryableFailureKeepsTheAudioAndRetrySucceeds()
    {
        var (w, svc) = await OpenPaidAsync();
        // Arms the stub's 503 recognition failures, so this clip ends as a retryable Error entry
        // with its audio kept on disk.
        await _stub.PostAsync("/stub/stt-fail?count=2");
        await RecordAsync(w, svc, 2300);
        var failed = svc.History.GetRecent(1).Single();
        Assert.Equal(DictationStatus.Error, failed.Status);
        Assert.True(File.Exists(failed.AudioPath));
        Assert.True(Get<Button>(w, "RetryEntryButton").IsVisible);

        // Retrying updates the same entry id: it turns Ok, its audio file is deleted and the retry
        // button hides.
        Click(w, "RetryEntryButton");
        await Until(() => svc.History.Get(failed.Id)!.Status == DictationStatus.Ok);
        Assert.Contains("little", svc.History.Get(failed.Id)!.Text);
        Assert.False(File.Exists(failed.AudioPath));
        Assert.False(Get<Button>(w, "RetryEntryButton").IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public async Task HotkeyHoldRecordsAndAShortTapCancels()
    {
        var (w, svc) = await OpenPaidAsync();
        w.HandleHotkey(HotkeyEvent.TriggerDown);
        Assert.True(svc.Recorder.IsRecording);
        // A repeated TriggerDown while recording does not stop it; only the TriggerUp after the
        // hold does.
        w.HandleHotkey(HotkeyEvent.TriggerDown);
        await Wait(2300);
        w.HandleHotkey(HotkeyEvent.TriggerUp);
        await Until(() => svc.History.Count() == 1 && Get<TextBlock>(w, "StatusLabel").Text == "Готово!");

        // A down followed at once by up: recording is still running right after the up, then stops
        // by itself with the short-tap status and adds no row.
        w.HandleHotkey(HotkeyEvent.TriggerDown);
        w.HandleHotkey(HotkeyEvent.TriggerUp);
        Assert.True(svc.Recorder.IsRecording);
        await Until(() => !svc.Recorder.IsRecording);
        Assert.Equal("Отменено (короткий тап)", Get<TextBlock>(w, "StatusLabel").Text);
        Assert.Equal(1, svc.History.Count());
        w.Close();
    }

    [AvaloniaFact]
    public async Task RepeatPasteWithinThirtySecondsIsSkipped()
    {
        var w = await OpenAsync(Services(_stub.Url));
        await w.InjectResultAsync("один и тот же текст");
        Assert.Equal(InjectionResultKind.NoFocusedTextField, w.LastInjection!.Kind);
        await w.InjectResultAsync("один и тот же текст");
        // Only the identical text repeated at once is skipped; a different text goes through
        // again.
        Assert.Equal(InjectionResultKind.SkippedDedup, w.LastInjection!.Kind);
        await w.InjectResultAsync("другой текст");
        Assert.Equal(InjectionResultKind.NoFocusedTextField, w.LastInjection!.Kind);
        w.Close();
    }
}
