namespace CalviNix.Core;

/// <summary>
/// Адаптивный read-таймаут ASR по длительности аудио (порт Android
/// <c>ApiTranscriber.transcribeTimeoutSec</c>): даёт запас на длинные записи, для коротких
/// клипов остаётся ~25 с.
/// Формула: base 20 с + 0,15 с на секунду аудио, зажатая в [25; 180] c.
/// </summary>
public static class Timeouts
{
    public const double BaseSec = 20.0;
    public const double PerAudioSec = 0.15;
    public const double MinSec = 25.0;
    public const double MaxSec = 180.0;

    /// <summary>
    /// Read-таймаут для клипа длительностью <paramref name="audioSec"/> секунд.
    /// </summary>
    public static TimeSpan TranscribeTimeout(double audioSec)
    {
        // Negative or zero durations count as 0, which leads to the 25 s minimum. NaN also falls
        // to 0, because the comparison is false.
        var a = audioSec > 0 ? audioSec : 0;
        // For example, 60 s of audio gives 20+9=29 s, 10 s gives 21.5 clamped to 25, and 1200 s
        // gives 200 clamped to 180; the cap is reached from about 1067 s.
        var sec = Math.Clamp(BaseSec + a * PerAudioSec, MinSec, MaxSec);
        return TimeSpan.FromSeconds(sec);
    }
}
