namespace CalviNix.Core;

/// <summary>Профиль пользователя, как его отдаёт сервер (см. AuthClient.MapUser).</summary>
public sealed record User(
    long Id,
    string? Phone,
    long BalanceTokens,
    DateTimeOffset? TrialGiftExpiresAt,
    string? TrialDeniedReason,
    Subscription? Subscription,
    LinkedAccounts? LinkedAccounts,
    string? Email,
    bool HasReceipts);

/// <summary>Привязанные способы входа и каналы.</summary>
public sealed record LinkedAccounts(IReadOnlyList<string> Providers, IReadOnlyList<string> Channels, bool HasPhone);

/// <summary>Ответ /api/me: профиль и флаг привязки атрибуции.</summary>
public sealed record MeResponse(User User, bool AttributionLinked);

/// <summary>Оплаченный чек.</summary>
public sealed record Receipt(long Id, string? ReceiptUrl, double? AmountRub, string? Plan, string Kind, DateTimeOffset? PaidAt);

/// <summary>Ссылка привязки канала; Error — код ошибки сервера, когда ссылки нет.</summary>
public sealed record BotLinkResult(string? Link, bool NeedsPhone, string? Error);

/// <summary>
/// StatusCode is the HTTP status, or -1 for a network failure or an empty answer.
/// </summary>
public sealed class AuthException : Exception
{
    public int StatusCode { get; }

    public AuthException(int statusCode, string message)
        : base($"Auth [{statusCode}]: {message}")
    {
        StatusCode = statusCode;
    }
}
