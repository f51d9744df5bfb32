using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalviNix.Core;

/// <summary>
/// Onboarding-offer configuration.
/// </summary>
public sealed record OnboardingOfferConfig(
    /// <summary>Master toggle for the offer.</summary>
    [property: JsonPropertyName("enabled")] bool Enabled,
    /// <summary>Offer variant.</summary>
    [property: JsonPropertyName("variant")] string Variant,
    /// <summary>True when the intro offer is enabled.</summary>
    [property: JsonPropertyName("intro_enabled")] bool IntroEnabled,
    /// <summary>Intro price in rubles.</summary>
    [property: JsonPropertyName("intro_price_rub")] int IntroPriceRub,
    /// <summary>Intro length in days.</summary>
    [property: JsonPropertyName("intro_days")] int IntroDays,
    /// <summary>Intro plan code.</summary>
    [property: JsonPropertyName("intro_plan")] string IntroPlan,
    /// <summary>Renewal price in rubles after the intro ends.</summary>
    [property: JsonPropertyName("renewal_rub")] int RenewalRub);

/// <summary>
/// Result of a phone-verify login request.
/// </summary>
public sealed record RequestCodeResult(
    string BotLink,
    string BotUsername,
    string Status,
    bool? CodeSent = null,
    IReadOnlyList<string>? ActiveChannels = null,
    ActivationLinks? ActivationLinks = null,
    IReadOnlyList<string>? AuthMethods = null,
    /// <summary>Number to call for verification.</summary>
    string? CallVerifyNumber = null,
    /// <summary>Channel the code was delivered by.</summary>
    string? CodeChannel = null,
    /// <summary>True when this phone has no existing account.</summary>
    bool? IsNewUser = null);

/// <summary>
/// Holds one activation link per messenger. With no JsonPropertyName attributes, the JSON names
/// follow the serializer's naming policy, unlike OnboardingOfferConfig.
/// </summary>
public sealed record ActivationLinks(string Telegram, string Max);

/// <summary>
/// Pairs a display label with the link it opens.
/// </summary>
public sealed record ChannelLink(string Label, string Link);

/// <summary>
/// Everything but Ok is nullable, so a failed request may carry only Error, and a successful one
/// need not include a number, TTL or expiry. Check each before use.
/// </summary>
public sealed record RequestCallResult(
    bool Ok,
    string? VerifyNumber,
    int? TtlSec,
    long? ExpiresAt,
    string? Error);
