/*
 * Turns hotkey press and release times into recording commands. A press starts recording. A
 * release 0.5 s or more later ends it as a hold, while a quicker release asks the caller to arm a
 * double-tap timer. A second press before that timer fires makes recording sticky until the next
 * press, and the timer firing first cancels it. Callers pass times in seconds from one clock and
 * must arm or cancel the timer when a result asks for it.
 */
namespace CalviNix.Core;

public sealed class HotkeyStateMachine
{
    public const double ShortClickThresholdSec = 0.5;
    public const double DoubleTapWindowSec = 0.5;

    /// <summary>
    /// HoldPending means the key is held since recording began, AwaitingDoubleTap means a short tap
    /// was released, and ToggleSticky means recording continues until the next press.
    /// </summary>
    private enum Mode { None, HoldPending, AwaitingDoubleTap, ToggleSticky }

    private Mode _mode = Mode.None;
    private double _keyDownAt;
    public bool IsRecording { get; private set; }
    public bool CurrentRecordingWasHold { get; private set; }

    public HotkeyResult OnKeyDown(double nowSec)
    {
        if (!IsRecording)
        {
            _keyDownAt = nowSec;
            _mode = Mode.HoldPending;
            CurrentRecordingWasHold = true;
            IsRecording = true;
            return new HotkeyResult(HotkeyEffect.StartRecording);
        }
        switch (_mode)
        {
            case Mode.AwaitingDoubleTap:
                _mode = Mode.ToggleSticky;
                _keyDownAt = nowSec;
                CurrentRecordingWasHold = false;
                return new HotkeyResult(HotkeyEffect.ConfirmSticky, CancelDoubleTapTimer: true);
            case Mode.ToggleSticky:
                _mode = Mode.None;
                IsRecording = false;
                return new HotkeyResult(HotkeyEffect.FinishRecording);
            // In HoldPending, repeated key-down events while the key is held produce no effect.
            default:
                return HotkeyResult.Nothing;
        }
    }

    public HotkeyResult OnKeyUp(double nowSec)
    {
        switch (_mode)
        {
            case Mode.HoldPending:
                // Pressed at 10.0 and released at 10.3 gives 0.3 < 0.5, so it waits for a double
                // tap; released at 10.6 gives 0.6, so it finishes as a hold.
                if (nowSec - _keyDownAt < ShortClickThresholdSec)
                {
                    _mode = Mode.AwaitingDoubleTap;
                    return new HotkeyResult(HotkeyEffect.None, ArmDoubleTapTimer: true);
                }
                _mode = Mode.None;
                IsRecording = false;
                return new HotkeyResult(HotkeyEffect.FinishRecording);
            // Releasing the second, confirming press lands here, so sticky recording keeps going.
            default:
                return HotkeyResult.Nothing;
        }
    }

    public HotkeyResult OnDoubleTapTimerElapsed()
    {
        if (_mode == Mode.AwaitingDoubleTap)
        {
            _mode = Mode.None;
            IsRecording = false;
            return new HotkeyResult(HotkeyEffect.CancelRecording);
        }
        return HotkeyResult.Nothing;
    }

    /// <summary>
    /// A timer that elapses after this returns Nothing, because the mode is no longer
    /// AwaitingDoubleTap.
    /// </summary>
    public void Reset()
    {
        _mode = Mode.None;
        IsRecording = false;
        CurrentRecordingWasHold = false;
    }
}
