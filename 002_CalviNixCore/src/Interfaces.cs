namespace CalviNix.Core;

/// <summary>Строковое хранилище ключ → значение (настройки, флаги, отметки).</summary>
public interface IKeyValueStore
{
    /// <summary>Значение ключа или null, если его нет.</summary>
    string? Get(string key);

    /// <summary>Записывает значение; null хранится как отсутствие значения.</summary>
    void Set(string key, string? value);
}

/// <summary>Токен входа и идентификатор установки.</summary>
public interface ITokenStore
{
    /// <summary>Токен доступа или null, пока пользователь не вошёл.</summary>
    string? GetToken();

    /// <summary>Сохраняет токен после входа.</summary>
    void SaveToken(string token);

    /// <summary>Удаляет токен при выходе.</summary>
    void ClearToken();

    /// <summary>Идентификатор установки: создаётся один раз и дальше не меняется.</summary>
    string GetOrCreateDeviceId();
}

/// <summary>Источник текущего времени.</summary>
public interface IClock
{
    DateTimeOffset Now { get; }
}

/// <summary>Конвейер диктовки: проверки записи, распознавание, пост-проверки.</summary>
public interface IDictationPipeline
{
    Task<DictationOutcome> RunAsync(
        AudioClip clip, ModelMode mode = ModelMode.Cloud, CancellationToken ct = default, bool onboardingTest = false,
        bool skipPreflight = false);
}

/// <summary>Распознавание моделью на устройстве.</summary>
public interface ILocalRecognizer
{
    /// <summary>Модель на месте и может распознавать.</summary>
    bool IsReady { get; }

    Task<string> TranscribeAsync(AudioClip clip, CancellationToken ct);
}

/// <summary>Биллинг: подписка, оплата, офферы (см. <see cref="SubscriptionClient"/>).</summary>
public interface ISubscriptionClient
{
    Task<SubscriptionCreateResult> CreateAsync(string accessToken, string planId, bool autoRenew,
        string? promoCode = null, bool intro = false, CancellationToken ct = default);

    Task CancelAsync(string accessToken, CancellationToken ct = default);

    Task ResumeAsync(string accessToken, CancellationToken ct = default);

    Task<RetentionOffer> GetRetentionOfferAsync(string accessToken, CancellationToken ct = default);

    Task<RetentionAcceptResult> AcceptRetentionOfferAsync(string accessToken, CancellationToken ct = default);

    Task<IReadOnlyList<SubscriptionPlan>?> FetchPlansAsync(string? accessToken = null, CancellationToken ct = default);

    Task<int> CheckPromoAsync(string accessToken, string code, string purpose, CancellationToken ct = default);

    Task<PersonalOffer?> FetchPersonalOfferAsync(string accessToken, bool activate = false,
        CancellationToken ct = default, bool winback = false);

    Task ReportRenewalReminderShownAsync(string accessToken, long nextChargeAt, int daysLeft, int idleSeconds,
        bool forced, CancellationToken ct = default);

    Task<Subscription?> PollActivationAsync(string accessToken, string planId, TimeSpan timeout, TimeSpan interval,
        IClock? clock = null, CancellationToken ct = default);
}
