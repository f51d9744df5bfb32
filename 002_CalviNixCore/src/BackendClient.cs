/*
 * Immutable records describe a created subscription's payment details and a personal discount
 * offer with optional per-plan ruble prices.
 */
namespace CalviNix.Core;

public sealed record SubscriptionCreateResult(string PaymentUrl, string Status, string Plan, double AmountRub, int? DiscountPercent);

/// <summary>
/// PlanPrices is optional and is null when a caller omits it.
/// </summary>
public sealed record PersonalOffer(int DiscountPercent, long ExpiresAtMs, int RemainingSeconds,
    bool FirstPeriodOnly, string? Note, bool JustActivated, bool SecondNudge,
    IReadOnlyList<OfferPlanPrice>? PlanPrices = null);

public sealed record OfferPlanPrice(string Plan, int BaseRub, int DiscountPercent, int DiscountedRub);
