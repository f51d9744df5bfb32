/*
 * Decides whether a subscription allows cloud or local dictation at a given moment, and picks a
 * user-facing message for the access state; a null subscription never grants access.
 */
namespace CalviNix.Core;

public static class AccessGate
{
    public static bool HasActiveAccess(Subscription? sub, DateTimeOffset now)
        => sub is not null && sub.IsActive(now);

    public static bool CanUseCloud(Subscription? sub, DateTimeOffset now)
        => HasActiveAccess(sub, now);

    /// <summary>
    /// Local mode also needs the CPU feature check to pass, so an active subscription alone is not
    /// enough.
    /// </summary>
    public static bool CanUseLocal(Subscription? sub, DateTimeOffset now)
        => HasActiveAccess(sub, now) && CpuFeatures.SupportsLocalModel;

    /// <summary>
    /// Any mode other than Cloud or Local is denied.
    /// </summary>
    public static bool CanUse(ModelMode mode, Subscription? sub, DateTimeOffset now)
        => mode switch
        {
            ModelMode.Cloud => CanUseCloud(sub, now),
            ModelMode.Local => CanUseLocal(sub, now),
            _ => false,
        };

    /// <summary>
    /// Checks run in order: no subscription, then expired; only an active subscription reaches the
    /// last message.
    /// </summary>
    public static string NoAccessMessage(Subscription? sub, DateTimeOffset now)
    {
        if (sub is null)
            return "Оформите подписку, чтобы пользоваться диктовкой.";
        if (!sub.IsActive(now))
            return "Подписка истекла — продлите, чтобы продолжить.";
        return "Подписка активна.";
    }
}
