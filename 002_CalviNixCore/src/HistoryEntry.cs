/*
 * Holds one immutable dictation history record with its timing, text, error, app context and
 * status.
 */
namespace CalviNix.Core;

/// <summary>
/// Category defaults to Other, WordCount to 0 and AudioPath to null when omitted; equality compares
/// all fields.
/// </summary>
public sealed record HistoryEntry(
    long Id,
    DateTimeOffset CreatedAt,
    double DurationSec,
    string Text,
    string ErrorMessage,
    string AppContext,
    DictationStatus Status,
    TextCategory Category = TextCategory.Other,
    int WordCount = 0,
    string? AudioPath = null
);
