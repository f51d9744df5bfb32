namespace CalviNix.Core;

/// <summary>
/// Diagnostic information about the last transcription attempt.
/// </summary>
public sealed record TranscriptionDiag(
    string Backend,          // which backend did the work (cloud/local/unknown)
    int Attempts,            // 1 = first try succeeded, 2 = retried
    bool WasRetry,           // true if we retried after an error
    string RetryReason,      // why we retried (timeout/429/transport/server)
    long SelectMs,           // time waiting for backend selection (catalog)
    long RequestMs,          // time for the actual HTTP round-trip
    double AudioSec)         // audio clip duration in seconds
{
    /// <summary>
    /// Total cloud-side latency: selection wait plus the request round-trip, e.g. 120 ms select +
    /// 880 ms request = 1000 ms. Audio duration is not included.
    /// </summary>
    public long CloudMs => SelectMs + RequestMs;
}

/// <summary>
/// Result of a single dictation attempt, after trim/prefix filtering.
/// Designed to be extensible: new fields can appear without breaking callers
/// as long as they default sensibly.
/// </summary>
public sealed record DictationOutcome(
    DictationStatus Status,
    string? Text,
    SttUsage? Usage,
    string? ErrorMessage,
    TranscriptionDiag? Diag = null,
    bool IsDailyLimit = false,
    bool LocalUnsupported = false)
{
    /// <summary>
    /// Only Ok counts as success. Dropped outcomes with a non-error status are neither ok nor
    /// retryable.
    /// </summary>
    public bool IsOk => Status == DictationStatus.Ok;

    /// <summary>
    /// True if this error could be resolved by retrying.
    /// False for non-error outcomes and for the daily limit.
    /// </summary>
    public static bool IsRetryable(DictationOutcome o) =>
        o.Status == DictationStatus.Error && !o.IsDailyLimit;

    /// <summary>
    /// Factories leave Diag null and both flags false. Callers add them with a "with" expression.
    /// </summary>
    public static DictationOutcome Ok(string text, SttUsage usage) => new(DictationStatus.Ok, text, usage, null);
    public static DictationOutcome Dropped(DictationStatus status, string? message) => new(status, null, null, message);
    /// <summary>
    /// A plain failure is retryable until IsDailyLimit is set on it.
    /// </summary>
    public static DictationOutcome Failed(string message) => new(DictationStatus.Error, null, null, message);
}
