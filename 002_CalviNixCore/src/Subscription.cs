using System;

namespace CalviNix.Core;

/// <summary>
/// A subscription row: plan, status, renewal settings and the
/// daily and period usage caps.
/// </summary>
public sealed record Subscription(
    string         Plan,
    string         Status,
    bool           AutoRenew,
    DateTimeOffset? ExpiresAt,
    double?        DailyUsed       = null,
    double?        DailyLimit      = null,
    double?        PeriodUsed      = null,
    double?        PeriodLimit     = null,
    DateTimeOffset? DailyResetAt   = null,
    DateTimeOffset? PeriodResetAt  = null,
    DateTimeOffset? NextChargeAt   = null)
{
    /// <summary>True if the subscription is active at <paramref name="now"/>.</summary>
    public bool IsActive(DateTimeOffset now) =>
        string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase)
        && (ExpiresAt is null || ExpiresAt > now);

    /// <summary>
    /// The instant the provider renews this subscription. Prefers the
    /// explicit <see cref="NextChargeAt"/>, falling back to
    /// <see cref="ExpiresAt"/>.
    /// </summary>
    public DateTimeOffset? RenewalAt => NextChargeAt ?? ExpiresAt;

    /// <summary>
    /// True if the daily cap is exhausted but hasn't reset yet.
    /// </summary>
    public bool DailyLimitExhausted(DateTimeOffset now)
    {
        // A missing, zero or negative limit means no daily cap, so it can never be exhausted.
        if (DailyLimit is not (double limit and > 0)) return false;
        // A null DailyUsed counts as zero, and usage equal to the limit already counts as spent,
        // so 10 of 10 is exhausted.
        if ((DailyUsed ?? 0) < limit)                return false;
        // With no reset time, or one at or before now, the cap is treated as open again.
        return DailyResetAt is { } r && r > now;
    }

    /// <summary>True if the plan id identifies a free trial.</summary>
    public bool IsTrial =>
        string.Equals(Plan, "premium_trial", StringComparison.OrdinalIgnoreCase)
        || (Plan?.Contains("trial", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>Fraction of the daily cap consumed, or null when no cap.</summary>
    public double? DailyProgress =>
        DailyLimit is double and > 0
            ? Math.Clamp((DailyUsed ?? 0) / DailyLimit!.Value, 0.0, 1.0)
            : null;

    /// <summary>Fraction of the period cap consumed, or null when no cap.</summary>
    public double? PeriodProgress =>
        PeriodLimit is double and > 0
            ? Math.Clamp((PeriodUsed ?? 0) / PeriodLimit!.Value, 0.0, 1.0)
            : null;
}
