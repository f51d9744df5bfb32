namespace CalviNix.Core;

/// <summary>
/// Чистые (тестируемые без бэка) части VK ID авторизации для десктопа: клиент открывает в
/// системном браузере <see cref="StartUrl"/>, пользователь входит там, бэк возвращает
/// callback в кастомный scheme <c>calvinix://oauth/vk?access_token=&amp;user_id=&amp;is_new=</c>,
/// приложение перехватывает навигацию и разбирает URL здесь.
/// </summary>
public static class VkOAuth
{
    /// <summary>URL старта Device Flow в системном браузере, device_id — GUID этой установки.</summary>
    public static string StartUrl(string deviceId, string mainBaseUrl)
        => mainBaseUrl.TrimEnd('/') + "/oauth/vk/start?device_id=" + Uri.EscapeDataString(deviceId ?? "");

    /// <summary>
    /// URL навигации — callback Device Flow (scheme <c>calvinix://oauth/vk</c>).
    /// </summary>
    public static bool IsCallback(string url)
        => !string.IsNullOrEmpty(url) && url.StartsWith("calvinix://oauth/vk", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Разобрать callback-URL: из query (после '?') взять access_token/user_id/is_new, при
    /// варианте ошибки — error/error_description (пользователь отменил, экран не подошёл).
    /// </summary>
    public static (string? AccessToken, string? UserId, bool IsNew, string? Error) ParseCallback(string? url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return (null, null, false, "empty");
        }

        // Параметры callback: из query (после '?').
        var q = url.IndexOf('?');
        // Anything after '#' is not removed, so a fragment would become part of the last value.
        var query = q >= 0 ? url[(q + 1)..] : "";
        string? token = null, userId = null, error = null, errorDesc = null;
        var isNew = false;
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // A pair without '=' gets an empty value; keys are matched case-sensitively and
            // unknown keys are ignored. If a key repeats, the last occurrence wins.
            var eq = pair.IndexOf('=');
            var key = eq >= 0 ? pair[..eq] : pair;
            // Uri.UnescapeDataString does not turn '+' into a space.
            var val = eq >= 0 ? Uri.UnescapeDataString(pair[(eq + 1)..]) : "";
            switch (key)
            {
                case "access_token":
                    token = val;
                    break;
                case "user_id":
                    userId = val;
                    break;
                case "is_new":
                    // Only the exact string "1" means a new user; "true" is read as false.
                    isNew = val == "1";
                    break;
                case "error":
                    error = val;
                    break;
                case "error_description":
                    errorDesc = val;
                    break;
            }
        }
        // The error description takes priority over the error code, and a token with no error
        // gives a null error.
        var err = error != null ? errorDesc ?? error : null;
        // A callback that has neither a token nor an error is reported as "no_token", so a
        // successful result always carries a token.
        if (token == null && err == null)
        {
            err = "no_token";
        }
        return (token, userId, isNew, err);
    }
}
