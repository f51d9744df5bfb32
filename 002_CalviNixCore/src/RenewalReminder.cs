namespace CalviNix.Core;

/// <summary>
/// <para><b>Чистое</b> решение о показе окна автопродления (порт Android RenewalReminderPolicy.kt).</para>
/// <list type="bullet">
///   <item><b>Skip</b> — не в окне показа / уже показывали (дедупликация) / автопродление выключено или подписка неактивна.</item>
///   <item><b>Postpone</b> — в окне, до крайнего срока, пользователь активен → перепланировать проверку.</item>
///   <item><b>Show</b> — показать сейчас: «крайний срок» (<see cref="RenewalReminderPolicy.HardDeadlineBefore"/>) или бездействие ≥ порога.</item>
/// </list>
/// Решение-данные <see cref="RenewalReminderDecision"/> не знает UI-колбэков — их обрабатывает хост.
/// </summary>
public sealed record RenewalReminderDecision(RenewalReminderAction Action, bool Forced, int DaysLeft, long RenewalUnix)
{
    public bool ShouldShow => Action == RenewalReminderAction.Show;

    /// <summary>
    /// Early exits carry zero daysLeft and renewalUnix; only the dedup skip fills them in.
    /// </summary>
    internal static RenewalReminderDecision Skipped(int daysLeft = 0, long renewalUnix = 0) =>
        new(RenewalReminderAction.Skip, false, daysLeft, renewalUnix);
}

public static class RenewalReminderPolicy
{
    /// <summary>Окно показа: за <c>WindowOpensBefore</c> до продления — не раньше этого момента.</summary>
    public static readonly TimeSpan WindowOpensBefore = TimeSpan.FromDays(4);

    /// <summary>Крайний срок: за <c>HardDeadlineBefore</c> до продления показать <b>не откладываемо</b> (3д 2ч).</summary>
    public static readonly TimeSpan HardDeadlineBefore = TimeSpan.FromDays(3) + TimeSpan.FromHours(2);

    /// <summary>Порог «пользователь бездействует» (idleSeconds ≥ 900с → показать сейчас).</summary>
    public const double IdleThresholdSeconds = 900.0;

    /// <summary>Секунд в сутках — для расчёта daysLeft.</summary>
    private const long SecondsPerDay = 86400L;

    /// <param name="now">Текущий момент (UtcNow).</param>
    /// <param name="renewalAt">Сервер <c>expires_at</c>; <c>null</c> → Skip.</param>
    /// <param name="autoRenew">Клиентский переключатель <c>SUBSCRIPTION_AUTO_RENEW</c>; <c>false</c> → Skip.</param>
    /// <param name="active">Подписка активна; <c>false</c> → Skip (нечего продлевать).</param>
    /// <param name="idleSeconds">Секунд бездействия пользователя (для порога простоя).</param>
    /// <param name="lastShownForUnix"><c>SUBSCRIPTION_RENEWAL_SHOWN_FOR_UNIX</c>: окно уже показывали для этого <c>renewalUnix</c> → Skip; <c>null</c> → не показывали ни разу.</param>
    /// <returns>Решение для этого момента вместе со значениями <c>daysLeft/renewalUnix</c>.</returns>
    public static RenewalReminderDecision Decide(
        DateTimeOffset now,
        DateTimeOffset? renewalAt,
        bool autoRenew,
        bool active,
        double idleSeconds,
        long? lastShownForUnix)
    {
        if (renewalAt is not { } renewalAtValue)
            return RenewalReminderDecision.Skipped();
        if (!autoRenew || !active)
            return RenewalReminderDecision.Skipped();
        // Because this exits at or past renewal, daysLeft computed below is never negative.
        if (now >= renewalAtValue)
            return RenewalReminderDecision.Skipped(); // срок продления уже прошёл
        if (now < renewalAtValue - WindowOpensBefore)
            return RenewalReminderDecision.Skipped(); // ещё рано — окно показа не открылось

        long renewalUnix = renewalAtValue.ToUnixTimeSeconds();
        // Integer division truncates to whole days: 3 d 20 h left gives 3, and 23 h left gives 0,
        // which BuildText shows as today.
        int daysLeft = (int)((renewalUnix - now.ToUnixTimeSeconds()) / SecondsPerDay);

        // Dedup is keyed on the exact renewal second, so a moved or next renewal date shows the
        // reminder again. It runs before the deadline check, so even a forced reminder appears
        // only once per renewal.
        if (lastShownForUnix is { } shown && shown == renewalUnix)
            return RenewalReminderDecision.Skipped(daysLeft, renewalUnix); // уже показывали для этого продления

        // From 3 d 2 h before renewal the reminder is forced whatever the idle time; Postpone can
        // only happen in the 22-hour band between 4 d and 3 d 2 h.
        if (now >= renewalAtValue - HardDeadlineBefore)
            return new RenewalReminderDecision(RenewalReminderAction.Show, Forced: true, daysLeft, renewalUnix);

        // Inside that band, 900 s or more of inactivity shows it now; otherwise the host
        // reschedules.
        return idleSeconds >= IdleThresholdSeconds
            ? new RenewalReminderDecision(RenewalReminderAction.Show, Forced: false, daysLeft, renewalUnix)
            : new RenewalReminderDecision(RenewalReminderAction.Postpone, Forced: false, daysLeft, renewalUnix);
    }

    /// <summary>Текст напоминания: daysLeft ≥ 2 → «через N дней», 1 → «завтра», иначе «сегодня».</summary>
    public static string BuildText(int daysLeft) => daysLeft switch
    {
        >= 2 => Localization.Loc.F("renewal.reminder.days", daysLeft),
        1 => Localization.Loc.T("renewal.reminder.tomorrow"),
        _ => Localization.Loc.T("renewal.reminder.today"),
    };
}
