using System;

namespace CalviNix.Core
{
    /// <summary>
    /// Pure date policy for the urgent personal offer: no navigation, platform wiring, payment or trial logic.
    /// </summary>
    public static class OfferWindowPolicy
    {
        public static DateTimeOffset ExpiryOf(PersonalOffer offer, DateTimeOffset now)
        {
            // A non-positive absolute expiry falls back to the relative remaining seconds counted
            // from now; negative seconds count as zero, so the offer is already expired.
            if (offer.ExpiresAtMs <= 0)
                return now.AddSeconds(Math.Max(0, offer.RemainingSeconds));
            return DateTimeOffset.FromUnixTimeMilliseconds(offer.ExpiresAtMs);
        }

        /// <summary>
        /// The result is never negative, so an expired offer reads as zero, not as a countdown
        /// below zero.
        /// </summary>
        public static double RemainingSeconds(PersonalOffer offer, DateTimeOffset now) =>
            Math.Max(0, (ExpiryOf(offer, now) - now).TotalSeconds);

        public static bool IsExpired(PersonalOffer offer, DateTimeOffset now) =>
            RemainingSeconds(offer, now) <= 0;

        /// <summary>
        /// The top banner may show only an offer that is active in wall-clock time
        /// and only while there is no active subscription.
        /// </summary>
        public static bool ShouldDisplay(PersonalOffer offer, Subscription subscription, DateTimeOffset now)
        {
            if (offer is null) return false;
            if (IsExpired(offer, now)) return false;
            if (subscription is not null && subscription.IsActive(now)) return false;
            return true;
        }

        /// <summary>
        /// Stable close reason:
        /// offer_gone, expired, subscription_active.
        /// </summary>
        public static string AutoCloseReason(PersonalOffer offer, Subscription subscription, DateTimeOffset now)
        {
            if (offer is null) return "offer_gone";
            // The subscription is checked before expiry, so an offer that is both expired and
            // covered by a subscription reports subscription_active.
            if (subscription is not null && subscription.IsActive(now)) return "subscription_active";
            if (IsExpired(offer, now)) return "expired";
            // Null means the banner should stay open, which matches ShouldDisplay returning true.
            return null;
        }
    }
}
