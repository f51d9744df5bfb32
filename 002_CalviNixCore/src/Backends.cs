namespace CalviNix.Core;

/// <summary>Usage reported by a speech-to-text provider.</summary>
public sealed record SttUsage(
    double? CostTokens,
    double? CostUsd,
    int?    PromptTokens,
    int?    CompletionTokens);

/// <summary>
/// Pairs the transcribed text with the provider's usage; any usage field may be null.
/// </summary>
public sealed record SttResult(string Text, SttUsage Usage);
