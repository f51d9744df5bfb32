using System.Globalization;

namespace CalviNix.Core;

public static class SubscriptionCatalog
{
    public static readonly SubscriptionPlan Weekly =
        new("premium_weekly", "Неделя", 390, 7, null);

    public static readonly SubscriptionPlan Monthly =
        new("premium_monthly", "Месяц", 790, 30, "Популярный");

    public static readonly SubscriptionPlan ThreeMonths =
        new("premium_3months", "3 месяца", 1990, 90, "Выгодный");

    public static readonly SubscriptionPlan Yearly =
        new("premium_yearly", "Год", 5990, 365, "Максимальная выгода");

    public static readonly IReadOnlyList<SubscriptionPlan> Hardcoded =
        [Weekly, Monthly, ThreeMonths, Yearly];

    /// <summary>Effective catalog: the dynamic one when set, otherwise <see cref="Hardcoded"/>.</summary>
    private static IReadOnlyList<SubscriptionPlan>? _dynamic;

    /// <summary>
    /// Every lookup below reads this property, so applying a dynamic catalog changes the base plan,
    /// crossed-out prices and savings.
    /// </summary>
    public static IReadOnlyList<SubscriptionPlan> All => _dynamic ?? Hardcoded;

    public static void ApplyDynamic(IReadOnlyList<SubscriptionPlan>? plans)
    {
        // An empty or null list never clears an already applied dynamic catalog. Only ResetDynamic
        // does that.
        if (plans == null || plans.Count == 0) return; // malformed → keep current catalog
        _dynamic = plans;
    }

    public static void ResetDynamic() => _dynamic = null;

    /// <summary>Personal discount percent for the current user.</summary>
    private static int _personalOfferPercent;

    /// <summary>Effective personal discount percent for this user right now (0 default).</summary>
    public static int PersonalOfferPercent => _personalOfferPercent;

    /// <summary>
    /// The value is capped at 99, so a personal offer alone can never make a plan free.
    /// </summary>
    public static void ApplyPersonalOffer(int percent) => _personalOfferPercent = Math.Clamp(percent, 0, 99);

    public static void ResetPersonalOffer() => _personalOfferPercent = 0;

    /// <summary>Effective discount: an explicit promo code wins; otherwise the personal offer.</summary>
    public static int EffectiveDiscount(int promoPercent) =>
        promoPercent > 0 ? promoPercent : PersonalOfferPercent;

    /// <summary>Weekly never gets a discount, yearly caps at 20%, other plans are not capped.</summary>
    public static int MaxPromoDiscountForPlan(string planId) => planId switch
    {
        "premium_weekly" => 0,
        "premium_yearly" => 20,
        _ => 100
    };

    /// <summary>Plan-aware discount: the per-plan cap applies to both the promo code and the
    /// personal offer.</summary>
    public static int EffectiveDiscountForPlan(int promoPercent, string planId) =>
        Math.Min(promoPercent > 0 ? promoPercent : PersonalOfferPercent, MaxPromoDiscountForPlan(planId));

    /// <summary>Hardcoded plan by id with server price/days overlaid (keeps local badge), or null.</summary>
    public static SubscriptionPlan? MergeWithHardcoded(string id, int priceRub, int days)
    {
        // Only the four hardcoded ids merge. A server id with no local match yields null, not a
        // new plan.
        var local = Hardcoded.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
        if (local is null) return null;
        // The local name and badge are kept. Only the price and days come from the server.
        return local with { PriceRub = priceRub, Days = days };
    }

    public static SubscriptionPlan Default => Monthly;

    public static SubscriptionPlan? ById(string id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the plan id has the "premium_" prefix.</summary>
    public static bool IsPremiumPlus(string? planId) =>
        planId is not null && planId.StartsWith("premium_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The fixed plans use calendar-style week counts instead of Days/7. Monthly counts as 4 weeks,
    /// not 30/7 = 4.28. Any other id falls back to whole weeks, never below 1, so a plan shorter
    /// than a week still divides by 1.
    /// </summary>
    public static int WeeksInPlan(SubscriptionPlan plan) => plan.Id switch
    {
        "premium_weekly" => 1,
        "premium_monthly" => 4,
        "premium_3months" => 12,
        "premium_yearly" => 52,
        _ => Math.Max(1, plan.Days / 7)
    };

    /// <summary>Price per week for a plan (plan price ÷ weeks in the plan).</summary>
    public static int PricePerWeekRub(SubscriptionPlan plan) =>
        (int)(plan.PriceRub / (double)WeeksInPlan(plan));

    /// <summary>The paid plan with the fewest days; other plans compute their "was X" price from
    /// it. Null when there is no such plan.</summary>
    public static SubscriptionPlan? BasePlan
    {
        get
        {
            SubscriptionPlan? bestPlan = null;
            foreach (var p in All)
            {
                // Free or zero-day entries are skipped, so a trial plan in a dynamic catalog never
                // becomes the base. When two plans have equal days, the first one listed wins.
                if (p.PriceRub <= 0 || p.Days <= 0) continue;
                // The base plan is recomputed on each access from the current catalog, with no
                // caching.
                if (bestPlan == null || p.Days < bestPlan.Days) bestPlan = p;
            }
            return bestPlan;
        }
    }

    /// <summary>Crossed-out (was) price = base price × period multiple. Null for the base itself
    /// and for plans without a real saving.</summary>
    public static int? CrossedOutRub(SubscriptionPlan plan)
    {
        // Only plans at least twice as long as the base get a crossed-out price, because the
        // multiple uses integer division. With a 7-day base at 390 ₽, a 30-day plan gives 30/7 = 4
        // and 4 × 390 = 1560 ₽. A 10-day plan gives 1, so it returns null.
        var b = BasePlan; if (b == null || plan.Id == b.Id || b.Days <= 0 || plan.Days <= 0) return null;
        var multiple = plan.Days / b.Days;
        if (multiple <= 1) return null;
        return multiple * b.PriceRub; // base price × how many times longer
    }

    /// <summary>Crossed-out price for a card: the real price when the effective price is lower,
    /// otherwise the usual "was ×multiple-of-base" cross-out.</summary>
    public static int? CrossedOutForCard(SubscriptionPlan plan, int effectiveRub) =>
        plan.PriceRub > 0 && effectiveRub < plan.PriceRub ? plan.PriceRub : CrossedOutRub(plan);

    /// <summary>Russian price format: thousands separated by spaces, ₽ symbol, no trailing ".00".</summary>
    public static string Rub(int v) =>
        v.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", " ") + " ₽";

    /// <summary>Round to nearest ruble, never below 0.</summary>
    public static int DiscountedRub(int priceRub, int pct)
    {
        if (pct <= 0) return priceRub;
        // The calculation runs in double, so priceRub × (100 − pct) cannot overflow int.
        // Math.Round uses banker's rounding, so 790 at 15% gives 671.5, which becomes 672. Any pct
        // of 100 or more gives 0.
        return Math.Max(0, (int)Math.Round(priceRub * (100 - pct) / 100.0));
    }

    /// <summary>How much better this plan is than buying the base by the day, as a percentage.</summary>
    public static int DiscountVsWeekly(SubscriptionPlan plan) => DiscountVsWeekly(plan, plan.PriceRub);

    /// <summary>Discount vs the base computed from the given effective price.</summary>
    public static int DiscountVsWeekly(SubscriptionPlan plan, int effectivePriceRub)
    {
        // This percentage compares price per day against the base plan, not against the weekly
        // plan by name. With a 7-day base at 390 ₽ and a 365-day plan at 5990 ₽, the rates are
        // 55.71 and 16.41 per day, so the result is round(70.5) = 71. An effective price above the
        // base rate gives a negative value.
        var b = BasePlan; if (b == null || plan.Id == b.Id || b.Days <= 0 || plan.Days <= 0 || b.PriceRub <= 0) return 0;
        var perDayBase = (double)b.PriceRub / b.Days; var perDayThis = (double)effectivePriceRub / plan.Days;
        return (int)Math.Round((1 - perDayThis / perDayBase) * 100);
    }

    /// <summary>Availability for a plan card. currentActivePlan is the user's active plan
    /// (null / empty = no subscription): no subscription → every plan pickable; their current
    /// plan → "Текущий план"; any other plan → "Дождитесь окончания текущей подписки".
    /// Plan ids compare case-insensitively.</summary>
    public static (bool Purchasable, string? Disabled) Availability(string planId, string? currentActivePlan)
    {
        // Any active plan blocks every card. Only the message differs between the current plan and
        // the others.
        if (string.IsNullOrEmpty(currentActivePlan)) return (true, null);
        if (string.Equals(currentActivePlan, planId, StringComparison.OrdinalIgnoreCase))
            return (false, "Текущий план");
        return (false, "Дождитесь окончания текущей подписки");
    }

    /// <summary>The premium-plan benefits: an icon key plus localization keys for title and
    /// description.</summary>
    public static readonly IReadOnlyList<Benefit> Benefits =
        [
            new("sparkles", "premium.benefit.unlimited.title", "premium.benefit.unlimited.body"),
            new("bolt", "premium.benefit.cloud.title", "premium.benefit.cloud.body"),
            new("devices", "premium.benefit.cross_device.title", "premium.benefit.cross_device.body"),
            new("offline", "premium.benefit.offline.title", "premium.benefit.offline.body"),
            new("lock", "premium.benefit.privacy.title", "premium.benefit.privacy.body"),
            new("noads", "premium.benefit.no_ads.title", "premium.benefit.no_ads.body"),
            new("support", "premium.benefit.support.title", "premium.benefit.support.body")
        ];

    /// <summary>One benefit row: an icon key plus localization keys for its title and a
    /// one-line description.</summary>
    public sealed record Benefit(string IconKey, string TitleKey, string BodyKey);
}
