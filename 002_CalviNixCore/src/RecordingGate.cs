using System;

namespace CalviNix.Core
{
    public enum RecordingDecision { BlockNotAuth, BlockUpdateRequired, Allow, WarnLowBalance, BlockNoAccess, BlockDailyLimit }

    // Единственная точка решения для начала записи. Два режима:
    // — Local: ноль сетевых вызовов — только подписка или триал.
    // — Cloud: подписка (оплачено заранее, баланс не нужен) → триал → баланс с порогами.
    public static class RecordingGate
    {
        // Пороги баланса: ниже TooLowThreshold запись блокируется, ниже LowBalanceThreshold —
        // постоянное предупреждение.
        public const double LowBalanceThreshold = 2_000;
        public const double TooLowThreshold = 200;

        public static RecordingDecision Decide(bool loggedIn, Subscription sub, double? effectiveBalance,
            DateTimeOffset? trialExpires, DateTimeOffset now, ModelMode mode = ModelMode.Cloud,
            bool updateRequired = false)
        {
            // Update-required before the mode check — like logging in, you can't write anything
            // useful while the cloud contract is outdated; and without this, turning local mode on
            // to bypass would contradict the message that names local mode as the way out.
            if (!loggedIn) return RecordingDecision.BlockNotAuth;
            // Login is checked first, then the required update, and both come before the mode
            // check, so local mode cannot get past either block.
            if (updateRequired) return RecordingDecision.BlockUpdateRequired;

            if (mode == ModelMode.Local)
            {
                // Local mode never looks at balance: only an active subscription or an unexpired
                // trial gives access.
                if (sub != null && sub.IsActive(now)) return RecordingDecision.Allow;
                if (trialExpires is { } te2 && te2 > now) return RecordingDecision.Allow;
                return RecordingDecision.BlockNoAccess;
            }

            // Active subscription = access regardless of balance, unless the daily cap is exhausted.
            if (sub != null && sub.IsActive(now))
            {
                // Daily cap exhausted: recording goes on only if there's money on the balance.
                if (sub.DailyLimitExhausted(now) && (effectiveBalance ?? 0) <= 0)
                    return RecordingDecision.BlockDailyLimit;
                // An active subscription allows recording even with a zero or missing balance, as
                // long as the daily cap is not used up.
                return RecordingDecision.Allow;
            }
            // Active trial = access. Balance: "not zero" isn't "enough for a whole word" —
            // otherwise recording dies mid word.
            if (trialExpires is { } te && te > now) return RecordingDecision.Allow;
            // A missing balance counts as zero, which blocks recording.
            var bal = effectiveBalance ?? 0;
            // Example: a balance of 150 blocks, 1500 allows with a warning, and 2000 allows with
            // no warning; each bound is exclusive below.
            if (bal < TooLowThreshold) return RecordingDecision.BlockNoAccess;
            if (bal < LowBalanceThreshold) return RecordingDecision.WarnLowBalance;
            return RecordingDecision.Allow;
        }

        public static string DailyLimitText(Subscription sub, DateTimeOffset now)
        {
            // The offer to subscribe appears only for an active free plan; any other plan, or no
            // subscription, is pointed to local mode alone.
            var upsell = sub?.Plan == "free" && sub.Status == "active"
                ? "Оформите подписку или включите локальную модель в Настройках."
                : "Или включите локальную модель в Настройках.";
            if (sub?.DailyResetAt is { } reset && reset > now)
            {
                var left = reset - now;
                // The time is rounded up: 90 minutes shows "~2 ч", and 20 seconds shows "~1 мин",
                // never "0 мин".
                var when = left.TotalHours >= 1 ? $"через ~{Math.Ceiling(left.TotalHours):0} ч"
                                                : $"через ~{Math.Max(1, Math.Ceiling(left.TotalMinutes)):0} мин";
                return $"Дневной лимит исчерпан. Обновится {when}. {upsell}";
            }
            // A reset time that is missing or already past gets the message with no refresh time.
            return $"Дневной лимит подписки исчерпан. {upsell}";
        }

        // Shorter wording for the compact HUD: same "when does it refresh" hint,
        // no preamble.
        public static string DailyLimitHudBody(Subscription sub, DateTimeOffset now)
        {
            var upsell = sub?.Plan == "free" && sub.Status == "active"
                ? "Оформите подписку или локальную модель — без лимитов."
                : "Включите локальную модель в Настройках.";
            if (sub?.DailyResetAt is { } reset && reset > now)
            {
                var left = reset - now;
                var when = left.TotalHours >= 1 ? $"через ~{Math.Ceiling(left.TotalHours):0} ч"
                                                : $"через ~{Math.Max(1, Math.Ceiling(left.TotalMinutes)):0} мин";
                return $"Обновится {when}. {upsell}";
            }
            // With no future reset time the HUD shows only the upsell line.
            return upsell;
        }
    }
}
