using Microsoft.Data.Sqlite;

namespace CalviNix.Core;

/// <summary>
/// Оффер «Заберите скидку, чтобы не уходить».
/// </summary>
public sealed record RetentionOffer(
    bool Available,
    string Reason,
    string Plan,
    int DiscountPercent,
    double BaseRub,          // полная стоимость плана (без скидки)
    double OfferRub,         // стоимость со скидкой
    double SavedRub,
    long? NextChargeAt);

/// <summary>
/// Result of accepting a retention offer; NextChargeRub uses the same currency unit as the offer's
/// prices.
/// </summary>
public sealed record RetentionAcceptResult(
    bool Ok,
    bool AlreadyAccepted,
    int DiscountPercent,
    double NextChargeRub);
