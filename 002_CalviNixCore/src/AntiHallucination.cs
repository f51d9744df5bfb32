/*
 * Screens dictation recordings before and after transcription. Preflight rejects a recording by
 * its duration and peak level. IsHallucination flags a transcript of a short clip whose word rate
 * is too fast for real speech. DropMessage turns the resulting status into a message for the user.
 */
using System.Globalization;

namespace CalviNix.Core;

public static class AntiHallucination
{
    public const double MinDurationSec = 1.2;
    public const float MinPeakDb = -40f;
    public const double SuspiciousDurationSec = 2.0;
    public const float SuspiciousPeakDb = -20f;
    public const double MaxRealisticWordsPerMinute = 400.0;
    public const double FilterMaxDurationSec = 30.0;
    public const double TranscribeTimeoutSec = 25.0;

    /// <summary>
    /// Order matters: TooShort wins over TooQuiet. At 1.0 s and -50 dB the result is TooShort; at
    /// 1.5 s and -30 dB it is Suspicious; at 1.5 s and -10 dB it is Ok.
    /// </summary>
    public static DictationStatus Preflight(double durationSec, float peakDb)
    {
        var tooQuiet = peakDb < MinPeakDb;
        var tooShort = durationSec < MinDurationSec;
        var quietAndShort = durationSec < SuspiciousDurationSec && peakDb < SuspiciousPeakDb;

        if (tooShort) return DictationStatus.TooShort;
        if (tooQuiet) return DictationStatus.TooQuiet;
        if (quietAndShort) return DictationStatus.Suspicious;
        return DictationStatus.Ok;
    }

    /// <summary>
    /// Counts runs of letters or digits, so punctuation and hyphens split words: "it's 5-star"
    /// gives 4.
    /// </summary>
    public static int CountWords(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        var count = 0;
        var inWord = false;
        foreach (var c in text)
        {
            var isLetterOrDigit = char.IsLetter(c) || char.IsDigit(c);
            if (isLetterOrDigit && !inWord)
            {
                count++;
                inWord = true;
            }
            else if (!isLetterOrDigit)
                inWord = false;
        }

        return count;
    }

    /// <summary>
    /// A zero or negative duration yields 0 instead of dividing by it.
    /// </summary>
    public static double WordsPerMinute(int wordCount, double durationSec)
        => durationSec > 0 ? (wordCount * 60.0) / durationSec : 0.0;

    /// <summary>
    /// Clips over 30 s and empty transcripts are never flagged. For example, 10 words in 1.2 s is
    /// 500 words per minute, which is above 400, so it is flagged.
    /// </summary>
    public static bool IsHallucination(string text, double durationSec)
    {
        if (durationSec > FilterMaxDurationSec) return false;
        var words = CountWords(text);
        if (words <= 0) return false;
        return WordsPerMinute(words, durationSec) > MaxRealisticWordsPerMinute;
    }

    /// <summary>
    /// Suspicious reuses the TooQuiet text. The Hallucinated text shows the word count and the
    /// duration at one decimal in invariant culture, such as "1.2".
    /// </summary>
    public static string DropMessage(DictationStatus status, double durationSec, string? text = null)
        => status switch
        {
            DictationStatus.TooShort => "Слишком короткая — удерживай клавишу дольше.",
            DictationStatus.TooQuiet => "Не слышим тебя. Проверь микрофон в настройках или говори громче.",
            DictationStatus.Suspicious => "Не слышим тебя. Проверь микрофон в настройках или говори громче.",
            DictationStatus.Hallucinated =>
                $"Похоже на галлюцинацию: {CountWords(text ?? "")} слов за {durationSec.ToString("0.0", CultureInfo.InvariantCulture)} с",
            DictationStatus.Empty => "Пустой ответ распознавания",
            _ => "Запись не обработана",
        };
}
