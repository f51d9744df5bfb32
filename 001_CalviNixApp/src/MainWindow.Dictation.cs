/*
 * Takes a dictation from a key press or button to pasted text. StartCapture asks RecordingGate and
 * either shows the block or starts the recorder. StopAndProcessAsync stops it, runs the pipeline,
 * stores the outcome in history and analytics, and passes Ok text to InjectResultAsync, which
 * fills the clipboard and sends Ctrl+V. The hotkey arrives on the hook's thread in OnHookKey and
 * is posted to the UI thread. HandleHotkey drops auto-repeat and feeds HotkeyStateMachine, and
 * Apply turns its results into start, finish or discard. The shared _busy flag and
 * Recorder.IsRecording keep out a second start or stop while one is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Threading;
using CalviNix.App.Controls;
using CalviNix.Core;
using CalviNix.Platform.Windows;

namespace CalviNix.App;

/// <summary>Recording, recognition, pasting, the hotkey and the HUD nudges.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Given the text and the current time, decides whether a paste may go ahead; a refusal becomes
    /// a SkippedDedup result.
    /// </summary>
    private readonly InjectionGuard _injectionGuard = new();
    /// <summary>
    /// Holds the tap, hold and double-tap state across presses; HandleHotkey and the double-tap
    /// timer feed it, and Apply carries out what it returns.
    /// </summary>
    private readonly HotkeyStateMachine _hotkey = new();
    /// <summary>
    /// NowSec of the last paste the guard let through; used to report how long ago that was when a
    /// repeat is skipped.
    /// </summary>
    private double _lastInjectAtSec = double.NegativeInfinity;
    /// <summary>
    /// Replaced by a fresh timer each time the state machine asks for one; stopping it cancels a
    /// pending double-tap decision.
    /// </summary>
    private DispatcherTimer? _doubleTapTimer;
    /// <summary>
    /// Disposed before a new hook is installed, so only one hook listens.
    /// </summary>
    private IDisposable? _hotkeyHook;
    /// <summary>
    /// True between a trigger down and its up, which lets HandleHotkey drop the downs that
    /// auto-repeat sends.
    /// </summary>
    private bool _hotkeyDown;
    /// <summary>
    /// NowSec at the first down, used to measure the hold for the long-hold tip.
    /// </summary>
    private double _hotkeyDownAtSec;

    /// <summary>The last paste attempt, for diagnostics and tests.</summary>
    internal InjectionResult? LastInjection { get; private set; }

    /// <summary>
    /// Seconds since system start, from TickCount64 in milliseconds; for example, 12345678 ms gives
    /// 12345.678. Changing the wall clock does not move it.
    /// </summary>
    private static double NowSec => Environment.TickCount64 / 1000.0;

    // ---- Start ---------------------------------------------------------------
    /// <summary>Asks the recording gate, shows its block as a nudge, or starts the recorder.</summary>
    private void StartCapture()
    {
        // One timestamp serves the gate and the messages below, so they agree on trial and
        // daily-limit times.
        var now = DateTimeOffset.UtcNow;
        // The user counts as signed in only by a non-empty stored token; every block case below
        // returns before the recorder is touched.
        var decision = RecordingGate.Decide(!string.IsNullOrEmpty(_svc.Tokens.GetToken()), _subscription!, _balance,
            _trialExpires, now, _svc.Settings.ModelMode, _updateRequired);
        switch (decision)
        {
            // When not signed in, the sign-in screen opens as well as the nudge.
            case RecordingDecision.BlockNotAuth:
                StatusLabel.Text = "Войди в аккаунт, чтобы диктовать";
                ShowNudge(NudgeContent.For(NudgeKind.NotAuthenticated), null);
                ShowLogin();
                return;
            case RecordingDecision.BlockUpdateRequired:
                StatusLabel.Text = "Эта версия больше не поддерживается — обнови CalviNix";
                ShowNudge(NudgeContent.For(NudgeKind.UpdateRequired), null);
                return;
            // The status line takes AccessGate's text for the subscription, while the HUD shows
            // the low-balance nudge.
            case RecordingDecision.BlockNoAccess:
                StatusLabel.Text = AccessGate.NoAccessMessage(_subscription, now);
                ShowNudge(NudgeContent.For(NudgeKind.BalanceTooLow), null);
                return;
            // The daily-limit message goes straight to the HUD, not through ShowNudge, so
            // NudgePolicy cannot hold it back.
            case RecordingDecision.BlockDailyLimit:
                StatusLabel.Text = RecordingGate.DailyLimitText(_subscription!, now);
                _hud?.ShowMessage("Дневной лимит исчерпан", RecordingGate.DailyLimitHudBody(_subscription!, now));
                return;
            // A low balance only warns; break carries on to start recording.
            case RecordingDecision.WarnLowBalance:
                ShowNudge(NudgeContent.For(NudgeKind.LowBalance), null);
                break;
        }

        // If the recorder fails to start, the error is shown on the status line and the HUD and is
        // logged, and no recording UI appears.
        try
        {
            _svc.Recorder.Start();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = ex.Message;
            _hud?.ShowMessage("Микрофон недоступен", ex.Message);
            CrashLog.Write("Recorder.Start", ex);
            return;
        }
        // Reached only after Start succeeded, so the button, the HUD and the max-recording timer
        // never show a recording that does not exist.
        MicButton.SetState(MicState.Recording);
        _hud?.ShowRecording();
        StatusLabel.Text = "Слушаю… нажми ещё раз, чтобы закончить";
        ArmMaxRecordingTimer();
        _svc.Analytics.Track("record_started", new() { ["mode"] = _svc.Settings.ModelMode.ToString().ToLowerInvariant() });
    }

    // ---- Stop and process ------------------------------------------------------
    /// <summary>Stops the recorder, recognizes the clip, keeps it in history and pastes an Ok text.</summary>
    private async Task StopAndProcessAsync(bool injectText)
    {
        // Re-entry guard: a stop while processing, or a stop with nothing recording, does nothing.
        if (_busy || !_svc.Recorder.IsRecording) return;
        _busy = true;
        // Disarmed first so the timer cannot fire while this stop is being processed.
        DisarmMaxRecordingTimer();
        MicButton.SetState(MicState.Processing);
        _hud?.ShowProcessing();
        StatusLabel.Text = "Распознаю…";
        try
        {
            var clip = await _svc.Recorder.StopAsync();
            var mode = _svc.Settings.ModelMode;
            var outcome = await _svc.Pipeline.RunAsync(clip, mode);
            // Only a failure a retry could mend keeps its audio.
            var audioPath = DictationOutcome.IsRetryable(outcome) ? SaveAudio(clip) : null;
            // Every outcome, Ok or not, is kept with the clip length and any saved audio path; the
            // returned id becomes the selected entry.
            var id = _svc.History.Add(DateTimeOffset.UtcNow, clip.DurationSec, outcome, audioPath: audioPath);
            // When the outcome has no diagnostics, the Diag fields are sent as nulls.
            _svc.Analytics.Track("dictation_result", new()
            {
                ["status"] = outcome.Status.ToString(),
                ["ok"] = outcome.IsOk,
                ["mode"] = mode.ToString().ToLowerInvariant(),
                ["duration_sec"] = Math.Round(clip.DurationSec, 2),
                ["backend"] = outcome.Diag?.Backend,
                ["attempts"] = outcome.Diag?.Attempts,
                ["cloud_ms"] = outcome.Diag?.CloudMs,
            });

            // The new entry is shown read-only, and Retry is offered only when its audio was kept.
            _selectedEntryId = id;
            HideEditorPlaceholder();
            ResultText.IsReadOnly = true;
            EditEntryButton.Content = "Изменить";
            EditEntryButton.IsVisible = true;
            RetryEntryButton.IsVisible = audioPath is not null;
            _hud?.HideRecording();
            // Ok with empty text falls to the else branch, so nothing blank is ever pasted.
            if (outcome.IsOk && !string.IsNullOrEmpty(outcome.Text))
            {
                ResultText.Text = outcome.Text;
                EditorTitle.Text = "Распознанный текст";
                StatusLabel.Text = "Готово!";
                if (injectText) await InjectResultAsync(outcome.Text);
            }
            else
            {
                // A local model that cannot run here switches the saved mode to Cloud and flags
                // it, so later recordings, which read the mode from settings, use the cloud.
                if (outcome.LocalUnsupported)
                {
                    _svc.Settings.ModelMode = ModelMode.Cloud;
                    _svc.Settings.LocalModelUnsupported = true;
                }
                var msg = outcome.ErrorMessage ?? "Запись не обработана";
                ResultText.Text = msg;
                EditorTitle.Text = "Не распознано: " + StatusText(outcome.Status);
                StatusLabel.Text = msg;
                var (title, body) = FormatDropForHud(outcome.Status, msg);
                _hud?.ShowMessage(title, body);
            }
        }
        catch (Exception ex)
        {
            // An exception from stopping, the pipeline or history ends here; the report gets a
            // stable type from ClassifyError, while the status line shows the raw message.
            StatusLabel.Text = "Сбой записи: " + ex.Message;
            _hud?.HideRecording();
            _hud?.ShowMessage("Сбой записи", "Попробуй ещё раз.");
            _svc.Analytics.ReportError("dictation", ClassifyError(ex), ex.Message);
        }
        finally
        {
            // Runs on every path: frees the next recording, resets the button and reloads the
            // history list.
            _busy = false;
            MicButton.SetState(MicState.Idle);
            RefreshHistory();
        }
    }

    /// <summary>Keeps a clip for a later retry in the data folder's audio directory.</summary>
    private string? SaveAudio(AudioClip clip)
    {
        try
        {
            // The name is a UTC yyyyMMdd-HHmmss stamp plus a 32-hex-digit GUID, so two clips saved
            // in the same second still get distinct files.
            var dir = Path.Combine(_svc.DataDir, "audio");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.audio");
            File.WriteAllBytes(path, clip.M4aData);
            return path;
        }
        catch (IOException ex)
        {
            // Only IO failures are absorbed; the entry then goes to history without audio, and
            // Retry stays hidden.
            CrashLog.Write("SaveAudio", ex);
            return null;
        }
    }

    /// <summary>HUD title and body for a dropped or failed dictation.</summary>
    private static (string Title, string Body) FormatDropForHud(DictationStatus status, string message) => status switch
    {
        DictationStatus.TooShort => ("Слишком коротко", message),
        DictationStatus.TooQuiet or DictationStatus.Suspicious => ("Не слышно", message),
        DictationStatus.Empty => ("Ничего не распознано", "Попробуй сказать ещё раз."),
        DictationStatus.Hallucination => ("Текст отброшен", message),
        _ => ("Не получилось распознать", message),
    };

    /// <summary>Stable error type for the error report.</summary>
    private static string ClassifyError(Exception ex) => ex switch
    {
        OperationCanceledException => "timeout",
        HttpRequestException => "network",
        IOException => "io",
        UnauthorizedAccessException => "access",
        InvalidOperationException => "state",
        _ => ex.GetType().Name,
    };

    // ---- Paste -----------------------------------------------------------------
    /// <summary>
    /// Puts the text on the clipboard and pastes it into the foreground window with Ctrl+V. With this
    /// app in front, no focused window, or no user32, the text stays on the clipboard with a nudge.
    /// </summary>
    internal async Task InjectResultAsync(string text)
    {
        // A refused paste is recorded as a dedup skip with the whole seconds since the last
        // accepted paste, and analytics is told.
        var now = NowSec;
        if (!_injectionGuard.ShouldInject(text, now))
        {
            LastInjection = InjectionResult.SkippedDedup((int)(now - _lastInjectAtSec));
            _svc.Analytics.Track("text_injected", new() { ["result"] = LastInjection.EventResultName });
            return;
        }
        // Stamped once the guard agrees, before the paste is tried, so the reported age counts
        // pastes that later failed.
        _lastInjectAtSec = now;

        var app = "";
        InjectionResult result;
        try
        {
            // The clipboard is filled before any window check, so the text stays available when
            // the paste is skipped or fails.
            if (Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
            // Process id 0 means no foreground window; the app name is looked up only for a real
            // id.
            var pid = Win32.ForegroundProcessId();
            app = pid == 0 ? "" : Win32.ForegroundAppName(pid);
            // With this process in front, Ctrl+V is not sent, because the keystroke would land in
            // this window.
            if (pid == 0) result = InjectionResult.NoFocusedTextField(app);
            else if (pid == Environment.ProcessId) result = InjectionResult.SkippedSelfWindow(app);
            else
            {
                // Success means the keystroke was sent to whatever has focus, not that a text
                // field accepted it.
                Win32.SendCtrlV();
                result = InjectionResult.Success(app);
            }
        }
        catch (DllNotFoundException)
        {
            // No user32 on this system: nothing to paste into, the text waits on the clipboard.
            result = InjectionResult.NoFocusedTextField(app);
        }
        catch (Exception ex)
        {
            // Keeps the app name found so far, which stays empty if the failure came before the
            // lookup.
            result = InjectionResult.Failed(ex.Message, app);
        }

        LastInjection = result;
        // Only the two cases where the text stays on the clipboard get a nudge; success and
        // failure are only tracked.
        if (result.Kind == InjectionResultKind.SkippedSelfWindow) ShowNudge(NudgeContent.For(NudgeKind.ClipboardKeptSelfWindow), null);
        else if (result.Kind == InjectionResultKind.NoFocusedTextField) ShowNudge(NudgeContent.For(NudgeKind.ClipboardKeptNoFocus), null);
        _svc.Analytics.Track("text_injected", new() { ["result"] = result.EventResultName, ["foreground_app"] = result.ForegroundApp, ["error"] = result.Error });
    }

    // ---- Nudges ----------------------------------------------------------------
    /// <summary>Shows the nudge on the HUD when NudgePolicy allows it, and marks it shown.</summary>
    private void ShowNudge(NudgeContent content, TimeSpan? dwell)
    {
        // A nudge the policy refuses is neither shown, marked nor tracked.
        if (!_nudges.CanShow(content.Kind)) return;
        _nudges.MarkShown(content.Kind);
        _hud?.ShowMessage(content.Title, content.Body, dwell, content.Emoji);
        _svc.Analytics.Track("nudge_shown", new() { ["kind"] = content.Kind.ToString() });
    }

    // ---- Hotkey ----------------------------------------------------------------
    /// <summary>Installs the low-level hook for ClientSettings.Hotkey; where it cannot be had, that is logged.</summary>
    private void RegisterHotkey()
    {
        // The earlier hook is released first, so a changed hotkey does not leave two hooks firing.
        _hotkeyHook?.Dispose();
        _hotkeyHook = null;
        // Read once and captured by the callback, so the hook keeps matching this binding until
        // RegisterHotkey runs again.
        var binding = _svc.Settings.Hotkey;
        try
        {
            _hotkeyHook = Win32.InstallKeyboardHook((vk, down) => OnHookKey(binding, vk, down));
        }
        catch (Exception ex)
        {
            // No global hotkey here; the mic button and the tray still record.
            CrashLog.Write("Hotkey.Register", ex);
        }
    }

    /// <summary>Runs on the hook's thread: matches the binding and posts the event to the UI thread.</summary>
    private bool OnHookKey(HotkeyBinding binding, int vk, bool down)
    {
        // Returning false passes the key on to other applications.
        if (vk != binding.VirtualKey) return false;
        // Modifiers are checked on the press only; the release always gets through, so an up still
        // arrives when the modifier was let go first.
        if (down && binding.Modifiers == HotkeyModifiers.Ctrl && !Win32.IsKeyDown(Win32.VK_CONTROL)) return false;
        if (down && binding.Modifiers == HotkeyModifiers.Alt && !Win32.IsKeyDown(Win32.VK_MENU)) return false;
        // The hook thread must not touch UI state, so the event is posted to the UI dispatcher.
        Dispatcher.UIThread.Post(() => HandleHotkey(down ? HotkeyEvent.TriggerDown : HotkeyEvent.TriggerUp));
        // Whether the press is swallowed follows the binding's setting.
        return binding.SuppressDefaultAction;
    }

    /// <summary>Feeds one hotkey press or release to the state machine and carries out its effect.</summary>
    internal void HandleHotkey(HotkeyEvent ev)
    {
        var now = NowSec;
        if (ev == HotkeyEvent.TriggerDown)
        {
            // Auto-repeat sends more downs while the key is held; only the first one counts.
            if (_hotkeyDown) return;
            _hotkeyDown = true;
            _hotkeyDownAtSec = now;
            Apply(_hotkey.OnKeyDown(now));
        }
        else
        {
            _hotkeyDown = false;
            // The hold is timed from the first down, and the hold flag is read before the key-up
            // is fed to the machine.
            var held = now - _hotkeyDownAtSec;
            var wasHold = _hotkey.CurrentRecordingWasHold;
            var result = _hotkey.OnKeyUp(now);
            Apply(result);
            // The long-hold tip shows only when a recording started by holding ends after more
            // than LongHoldTipThresholdSec.
            if (result.Effect == HotkeyEffect.FinishRecording && wasHold && held > LongHoldTipThresholdSec)
                ShowNudge(NudgeContent.For(NudgeKind.LongHoldTip, _svc.Settings.Hotkey.DisplayName), null);
        }
    }

    /// <summary>
    /// Applies the timer changes first, then the effect.
    /// </summary>
    private void Apply(HotkeyResult r)
    {
        if (r.CancelDoubleTapTimer) _doubleTapTimer?.Stop();
        // Arming always replaces the timer with a new one for DoubleTapWindowSec. Its Tick stops
        // it so it fires once, then feeds the timeout back to the machine and applies the result
        // the same way.
        if (r.ArmDoubleTapTimer)
        {
            _doubleTapTimer?.Stop();
            _doubleTapTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(HotkeyStateMachine.DoubleTapWindowSec) };
            _doubleTapTimer.Tick += (_, _) =>
            {
                _doubleTapTimer?.Stop();
                Apply(_hotkey.OnDoubleTapTimerElapsed());
            };
            _doubleTapTimer.Start();
        }
        switch (r.Effect)
        {
            case HotkeyEffect.StartRecording:
                // A start is ignored while processing or already recording.
                if (!_busy && !_svc.Recorder.IsRecording) StartCapture();
                // A start the gate refused leaves nothing for the key's release to finish.
                if (!_svc.Recorder.IsRecording) _hotkey.Reset();
                break;
            case HotkeyEffect.FinishRecording:
                // Not awaited; StopAndProcessAsync handles its own failures, and _busy guards
                // against overlap.
                _ = StopAndProcessAsync(injectText: true);
                break;
            case HotkeyEffect.CancelRecording:
                // The discarded recording is followed by the short-tap tip naming the hotkey, if
                // the nudge policy allows it.
                _ = DiscardAsync();
                ShowNudge(NudgeContent.For(NudgeKind.ShortTapTip, _svc.Settings.Hotkey.DisplayName), null);
                break;
        }
    }
}
