/*
 * Checks the app's decision policies against one fixed instant: recording and access gates, nudge
 * cooldowns, renewal reminders, the offer window, update and welcome rules, version comparison,
 * timeouts and catalog pricing. FixedClock lets the nudge test move time by hand. Tests that
 * change static state, the localizer and the catalog overrides, restore it in finally blocks so
 * later tests start from defaults.
 */
using CalviNix.Core;
using CalviNix.Core.Localization;

namespace CalviNix.Core.Tests;

/// <summary>
/// Now can be set, so a test moves time between calls instead of waiting.
/// </summary>
internal sealed class FixedClock : IClock
{
    public DateTimeOffset Now { get; set; }
}

public class PolicyTests
{
    /// <summary>
    /// Every test uses this reference instant, so results never depend on the wall clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Builds a premium_monthly subscription with status active that expires ten days after Now.
    /// The daily-limit cases pass used = 100 and an optional reset time.
    /// </summary>
    private static Subscription Active(DateTimeOffset? dailyReset = null, double used = 0) =>
        new("premium_monthly", "active", true, Now.AddDays(10), used, 100, DailyResetAt: dailyReset);

    [Fact]
    public void RecordingGateOrdersItsChecks()
    {
        // Checks come in a fixed order: not being signed in wins even when an update is also
        // required.
        Assert.Equal(RecordingDecision.BlockNotAuth, RecordingGate.Decide(false, Active(), 5000, null, Now, updateRequired: true));
        // A required update blocks before subscription or balance are looked at.
        Assert.Equal(RecordingDecision.BlockUpdateRequired, RecordingGate.Decide(true, Active(), 5000, null, Now, ModelMode.Local, true));
        // In local mode, even a large balance with no subscription gives BlockNoAccess. A future
        // time in the fourth argument allows recording, even at zero balance.
        Assert.Equal(RecordingDecision.BlockNoAccess, RecordingGate.Decide(true, null!, 9999, null, Now, ModelMode.Local));
        Assert.Equal(RecordingDecision.Allow, RecordingGate.Decide(true, null!, 0, Now.AddHours(1), Now, ModelMode.Local));
        // An active subscription with a null balance is allowed in cloud mode.
        Assert.Equal(RecordingDecision.Allow, RecordingGate.Decide(true, Active(), null, null, Now));
        // With usage at 100 and a pending reset, zero balance blocks on the daily limit, but a
        // balance of 50 lets recording go ahead.
        Assert.Equal(RecordingDecision.BlockDailyLimit, RecordingGate.Decide(true, Active(Now.AddHours(2), 100), 0, null, Now));
        Assert.Equal(RecordingDecision.Allow, RecordingGate.Decide(true, Active(Now.AddHours(2), 100), 50, null, Now));
        // With no subscription in cloud mode, balances of 150, 1500 and 2000 step through block,
        // low-balance warning and allow.
        Assert.Equal(RecordingDecision.BlockNoAccess, RecordingGate.Decide(true, null!, 150, null, Now));
        Assert.Equal(RecordingDecision.WarnLowBalance, RecordingGate.Decide(true, null!, 1500, null, Now));
        Assert.Equal(RecordingDecision.Allow, RecordingGate.Decide(true, null!, 2000, null, Now));
        // Ninety minutes until the reset is shown as ~2 h.
        Assert.Equal("Обновится через ~2 ч. Включите локальную модель в Настройках.",
            RecordingGate.DailyLimitHudBody(Active(Now.AddMinutes(90)), Now));
        Assert.StartsWith("Дневной лимит подписки исчерпан.", RecordingGate.DailyLimitText(Active(), Now));
    }

    [Fact]
    public void AccessGateNeedsAnActiveSubscription()
    {
        // This subscription expired one day before Now, despite its active status string.
        var expired = new Subscription("premium_monthly", "active", true, Now.AddDays(-1));
        Assert.False(AccessGate.CanUse(ModelMode.Cloud, null, Now));
        Assert.False(AccessGate.CanUse(ModelMode.Cloud, expired, Now));
        Assert.True(AccessGate.CanUse(ModelMode.Cloud, Active(), Now));
        // In local mode the result follows CPU support, so the assertion holds on any host.
        Assert.Equal(CpuFeatures.SupportsLocalModel, AccessGate.CanUse(ModelMode.Local, Active(), Now));
        Assert.Equal("Подписка истекла — продлите, чтобы продолжить.", AccessGate.NoAccessMessage(expired, Now));
    }

    [Fact]
    public void NudgePolicyKeepsCooldownsAndTheDailyCap()
    {
        var clock = new FixedClock { Now = Now };
        // A fresh in-memory store gives a policy with no history.
        var policy = new NudgePolicy(new InMemoryKeyValueStore(), clock);
        Assert.True(policy.CanShow(NudgeKind.LongHoldTip));
        policy.MarkShown(NudgeKind.LongHoldTip);
        Assert.False(policy.CanShow(NudgeKind.LongHoldTip));
        // ShortTapTip can be shown again right away, unlike LongHoldTip, so each kind has its own
        // cooldown.
        policy.MarkShown(NudgeKind.ShortTapTip);
        Assert.True(policy.CanShow(NudgeKind.ShortTapTip));

        // Three IdleReminder shows, 31 minutes apart. Each is blocked right after it is shown and
        // allowed again after the step, so its cooldown is at most 31 minutes.
        for (var i = 0; i < 3; i++)
        {
            Assert.True(policy.CanShow(NudgeKind.IdleReminder));
            policy.MarkShown(NudgeKind.IdleReminder);
            Assert.False(policy.CanShow(NudgeKind.IdleReminder));
            clock.Now = clock.Now.AddMinutes(31);
        }
        // After three shows the daily cap blocks a fourth, even though the cooldown has passed.
        Assert.False(policy.CanShow(NudgeKind.IdleReminder));
        // One second past 24 hours from the start lifts the cap and also LongHoldTip's block.
        clock.Now = Now.AddHours(24).AddSeconds(1);
        Assert.True(policy.CanShow(NudgeKind.IdleReminder));
        Assert.True(policy.CanShow(NudgeKind.LongHoldTip));
    }

    [Fact]
    public void RenewalReminderShowsOncePerRenewal()
    {
        // The renewal is 3 days and 10 hours away, and DaysLeft is expected to be 3.
        var renewal = Now.AddDays(3).AddHours(10);
        // With the third flag false, the reminder is skipped.
        Assert.Equal(RenewalReminderAction.Skip, RenewalReminderPolicy.Decide(Now, renewal, false, true, 0, null).Action);
        // A renewal five days out lies outside the reminder window.
        Assert.Equal(RenewalReminderAction.Skip, RenewalReminderPolicy.Decide(Now, Now.AddDays(5), true, true, 0, null).Action);
        // For a non-forced reminder, 10 in the fifth argument postpones it and 900 shows it.
        Assert.Equal(RenewalReminderAction.Postpone, RenewalReminderPolicy.Decide(Now, renewal, true, true, 10, null).Action);
        var idle = RenewalReminderPolicy.Decide(Now, renewal, true, true, 900, null);
        Assert.Equal((RenewalReminderAction.Show, false, 3), (idle.Action, idle.Forced, idle.DaysLeft));
        // Two days before renewal, the reminder is forced and shows even with 0 in that argument.
        var forced = RenewalReminderPolicy.Decide(Now, Now.AddDays(2), true, true, 0, null);
        Assert.True(forced.ShouldShow && forced.Forced);
        // Passing back the RenewalUnix that was shown skips the reminder, so each renewal is
        // reminded once.
        Assert.Equal(RenewalReminderAction.Skip, RenewalReminderPolicy.Decide(Now, renewal, true, true, 900, idle.RenewalUnix).Action);

        // Before Configure, the tomorrow key comes back as is.
        Assert.Equal("renewal.reminder.tomorrow", RenewalReminderPolicy.BuildText(1));
        var ru = new Dictionary<string, string>
        {
            ["renewal.reminder.days"] = "Продление через {0} дн.",
            ["renewal.reminder.today"] = "Продление сегодня",
        };
        // The ru dictionary holds only the days and today keys.
        Loc.Configure(new Localizer(new Dictionary<string, IReadOnlyDictionary<string, string>> { ["ru"] = ru }, "ru-RU"));
        try
        {
            Assert.Equal("Продление через 3 дн.", RenewalReminderPolicy.BuildText(3));
            Assert.Equal("Продление сегодня", RenewalReminderPolicy.BuildText(0));
            // The tomorrow key is absent from the dictionary, so the key itself is returned.
            Assert.Equal("renewal.reminder.tomorrow", RenewalReminderPolicy.BuildText(1));
        }
        finally
        {
            // Sets an empty localizer again so these ru strings do not reach other tests.
            Loc.Configure(new Localizer(new Dictionary<string, IReadOnlyDictionary<string, string>>(), "ru"));
        }
    }

    [Fact]
    public void OfferWindowPolicyFollowsExpiryAndSubscription()
    {
        var offer = new PersonalOffer(30, 0, 60, true, null, false, false);
        // With no subscription, the offer is displayed and nothing closes it.
        Assert.True(OfferWindowPolicy.ShouldDisplay(offer, null!, Now));
        Assert.Null(OfferWindowPolicy.AutoCloseReason(offer, null!, Now));
        // An active subscription hides the offer, with reason subscription_active.
        Assert.False(OfferWindowPolicy.ShouldDisplay(offer, Active(), Now));
        Assert.Equal("subscription_active", OfferWindowPolicy.AutoCloseReason(offer, Active(), Now));
        // An expiry one second before Now closes the offer as expired.
        var past = offer with { ExpiresAtMs = Now.AddSeconds(-1).ToUnixTimeMilliseconds() };
        Assert.Equal("expired", OfferWindowPolicy.AutoCloseReason(past, null!, Now));
        // A null offer closes as offer_gone.
        Assert.Equal("offer_gone", OfferWindowPolicy.AutoCloseReason(null!, null!, Now));
    }

    [Fact]
    public void UpdateIntroAndWelcomePolicies()
    {
        // In these cases, auto-install holds only when the first flag is set and the other two are
        // clear.
        Assert.True(UpdatePolicy.ShouldAutoInstall(true, false, false));
        Assert.False(UpdatePolicy.ShouldAutoInstall(true, true, false));
        Assert.False(UpdatePolicy.ShouldAutoInstall(true, false, true));
        Assert.True(UpdatePolicy.ShouldUpdateBeforeOnboarding(false, false, true, false));
        Assert.False(UpdatePolicy.ShouldUpdateBeforeOnboarding(true, false, true, false));
        Assert.Equal("Доступна новая версия 2.3.0", UpdatePolicy.UpdateBannerTitle("2.3.0"));
        // A blank version falls back to the title with no number.
        Assert.Equal("Доступна новая версия", UpdatePolicy.UpdateBannerTitle(" "));

        Assert.True(IntroGatePolicy.ShouldShowIntroOffer(IntroGatePolicy.IsRegistration(true), true));
        // IsRegistration(null) does not count as a registration, so no intro offer is shown.
        Assert.False(IntroGatePolicy.ShouldShowIntroOffer(IntroGatePolicy.IsRegistration(null), true));

        var welcome = new WelcomeAttribution(new InMemoryKeyValueStore());
        Assert.True(welcome.ShouldOpen());
        welcome.MarkOpened();
        Assert.False(welcome.ShouldOpen());
        // The install id is URL-escaped, so the space becomes %20.
        Assert.EndsWith("?install_id=a%20b&first_run=1", WelcomeAttribution.MakeUrl("a b"));
        Assert.True(WelcomeAttribution.ShouldRelink(false, false));
        Assert.False(WelcomeAttribution.ShouldRelink(null, false));
    }

    [Fact]
    public void SemverAndTimeouts()
    {
        // 1.3 compares as 1.3.0, so 1.2.9 is below it and 1.3.0 is not.
        Assert.True(Semver.IsBelow("1.2.9", "1.3"));
        Assert.False(Semver.IsBelow("1.3.0", "1.3"));
        Assert.False(Semver.IsBelow("2.0.0", "1.9.9"));
        // Expected values: NaN gives 25 s, 60 gives 29 s and 1200 gives 180 s.
        Assert.Equal(TimeSpan.FromSeconds(25), Timeouts.TranscribeTimeout(double.NaN));
        Assert.Equal(TimeSpan.FromSeconds(29), Timeouts.TranscribeTimeout(60));
        Assert.Equal(TimeSpan.FromSeconds(180), Timeouts.TranscribeTimeout(1200));
    }

    [Fact]
    public void SubscriptionCatalogPricesAndAvailability()
    {
        try
        {
            // 790 at 15 percent off is 671.5, which is expected as 672.
            Assert.Equal(672, SubscriptionCatalog.DiscountedRub(790, 15));
            // A discount of 50 is dropped for the weekly plan and lowered to 20 for the yearly
            // one.
            Assert.Equal(0, SubscriptionCatalog.EffectiveDiscountForPlan(50, "premium_weekly"));
            Assert.Equal(20, SubscriptionCatalog.EffectiveDiscountForPlan(50, "premium_yearly"));
            // A personal offer of 150 gives monthly 99 when no discount is passed, while an
            // explicit 10 stays 10.
            SubscriptionCatalog.ApplyPersonalOffer(150);
            Assert.Equal(99, SubscriptionCatalog.EffectiveDiscountForPlan(0, "premium_monthly"));
            Assert.Equal(10, SubscriptionCatalog.EffectiveDiscountForPlan(10, "premium_monthly"));
            Assert.Equal(1560, SubscriptionCatalog.CrossedOutRub(SubscriptionCatalog.Monthly));
            Assert.Equal(71, SubscriptionCatalog.DiscountVsWeekly(SubscriptionCatalog.Yearly));
            // Thousands are separated by a space, followed by the ruble sign.
            Assert.Equal("5 990 ₽", SubscriptionCatalog.Rub(5990));
            // Plan ids match regardless of case, and the current plan is marked unavailable.
            Assert.Equal((false, "Текущий план"), SubscriptionCatalog.Availability("PREMIUM_MONTHLY", "premium_monthly"));
            Assert.Equal((true, (string?)null), SubscriptionCatalog.Availability("premium_monthly", null));

            // Merging a known id and applying it overrides its price. An unknown id merges to
            // null.
            SubscriptionCatalog.ApplyDynamic(new[] { SubscriptionCatalog.MergeWithHardcoded("premium_monthly", 500, 30)! });
            Assert.Equal(500, SubscriptionCatalog.ById("premium_monthly")!.PriceRub);
            Assert.Null(SubscriptionCatalog.MergeWithHardcoded("unknown", 1, 1));
        }
        finally
        {
            // Resets the static catalog so later tests see hardcoded prices and no personal offer.
            SubscriptionCatalog.ResetDynamic();
            SubscriptionCatalog.ResetPersonalOffer();
        }
    }
}
