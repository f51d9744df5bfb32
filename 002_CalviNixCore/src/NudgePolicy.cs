using System;
using System.Collections.Generic;
using System.Linq;

namespace CalviNix.Core
{
    // Решает, можно ли сейчас показать ненавязчивую нюдж-подсказку. Чисто поверх
    // IKeyValueStore — для каждого вида: когда последний раз показывали (cooldown) и
    // сколько раз за скользящие 24 ч показывали «пора записывать» (лимит таких тихих
    // напоминаний в день). Намеренно без привязки к жизненному циклу процесса — ждать
    // перезапуска про такое ассистент не должен.
    public sealed class NudgePolicy
    {
        // Максимальное количество тихих напоминаний за скользящие 24 часа.
        public const int IdleReminderMaxPerDay = 3;

        private readonly IKeyValueStore _store;
        private readonly IClock _clock;

        // Отметки времени показанных тихих напоминаний (unix-секунды через запятую).
        private const string IdleTimestampsKey = "nudge_idle_timestamps_24h";

        public NudgePolicy(IKeyValueStore store, IClock clock = null)
        {
            _store = store;
            // Without a clock argument the real system time is used; tests pass a fixed clock so
            // cooldowns and the 24-hour window can be checked.
            _clock = clock ?? new SystemClock();
        }

        public bool CanShow(NudgeKind kind)
        {
            var cooldown = Cooldown(kind);
            if (cooldown.HasValue)
            {
                // A missing or unparsable stored value counts as never shown, so the cooldown does
                // not block.
                var raw = _store.Get(Key(kind));
                if (raw != null && long.TryParse(raw, out var lastShown)
                    && _clock.Now - DateTimeOffset.FromUnixTimeSeconds(lastShown) < cooldown.Value)
                    return false;
            }

            // IdleReminder is gated twice: the 30-minute cooldown above and the cap of three
            // within the last 24 hours here.
            if (kind == NudgeKind.IdleReminder)
            {
                var shown = ReadIdleTimestamps();
                var cutoff = _clock.Now - IdleReminderQuietAfterCap;
                // Example: shows at 09:00, 12:00 and 18:00 block another until 09:00 the next day,
                // when the first falls out of the window.
                if (shown.Where(s => s >= cutoff).ToList().Count >= IdleReminderMaxPerDay)
                    return false;
            }
            return true;
        }

        public void MarkShown(NudgeKind kind)
        {
            // The last-shown time is written for every kind, including kinds with no cooldown, so
            // a cooldown added later takes effect at once.
            _store.Set(Key(kind), _clock.Now.ToUnixTimeSeconds().ToString());

            if (kind == NudgeKind.IdleReminder)
            {
                var shown = ReadIdleTimestamps();
                var cutoff = _clock.Now - IdleReminderQuietAfterCap;
                // Entries older than the window are dropped on every write, so the stored list
                // holds at most the three recent marks plus the new one.
                var recent = shown.Where(s => s >= cutoff).ToList();
                recent.Add(_clock.Now);
                _store.Set(IdleTimestampsKey, string.Join(",", recent.Select(s => s.ToUnixTimeSeconds())));
            }
        }

        private List<DateTimeOffset> ReadIdleTimestamps()
        {
            var raw = _store.Get(IdleTimestampsKey);
            if (string.IsNullOrEmpty(raw)) return new List<DateTimeOffset>();

            var result = new List<DateTimeOffset>();
            foreach (var part in raw.Split(','))
            {
                // Malformed pieces are skipped, not fatal; one bad entry only lowers the count by
                // one.
                if (long.TryParse(part, out var seconds))
                    result.Add(DateTimeOffset.FromUnixTimeSeconds(seconds));
            }
            return result;
        }

        // null — без cooldown.
        private static TimeSpan? Cooldown(NudgeKind kind)
        {
            switch (kind)
            {
                case NudgeKind.LongHoldTip: return LongHoldCooldown;
                case NudgeKind.ShortTapTip: return null;
                case NudgeKind.IdleReminder: return IdleReminderAfter;
                case NudgeKind.UpdatePendingReady: return UpdatePendingReadyCooldown;
                default: return null;
            }
        }

        private static string Key(NudgeKind kind) => $"nudge_last_{kind}";

        // Минимальный промежуток между тихими напоминаниями.
        public static readonly System.TimeSpan IdleReminderAfter = System.TimeSpan.FromMinutes(30);

        public static readonly System.TimeSpan LongHoldCooldown = System.TimeSpan.FromHours(24);

        public static readonly System.TimeSpan UpdatePendingReadyCooldown =
            System.TimeSpan.FromHours(24);

        // Скользящее окно, в котором считается лимит тихих напоминаний.
        public static readonly System.TimeSpan IdleReminderQuietAfterCap = System.TimeSpan.FromHours(24);
    }
}
