/*
 * Wraps the main server's account HTTP API: phone sign-in by code or by incoming call, email
 * sign-in by code or magic link, an OAuth code exchange, profile and receipts, remote config, and
 * linking or unlinking sign-in methods. Sign-in and profile calls go through SendWithRetryAsync,
 * which rebuilds the request for each of up to three attempts. EnsureOk then turns any non-2xx
 * status into an AuthException carrying that status and a trimmed body. Account-link calls send
 * once and return an error string via ReadLinkResultAsync instead of throwing on HTTP failure.
 * Responses are read into private snake_case DTOs and mapped to public result records, with
 * MapUser and FromUnix shared by every method that returns a user. The only state is the
 * HttpClient and base URL fixed at construction, so calls on one instance do not depend on each
 * other except through values the caller passes back, such as the poll token.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace CalviNix.Core;

/// <summary>
/// Общий главный API calvinix.ru: вход по номеру телефона —
/// <c>/api/auth/request-code</c>, <c>/check-call</c>, <c>/verify</c>.
/// </summary>
public sealed class AuthClient
{
    /// <summary>
    /// One shared client for every request; this class never disposes it, so its lifetime and any
    /// default headers or timeout belong to whoever passed it in.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _mainBaseUrl;

    /// <summary>
    /// The base URL is stored with all trailing slashes removed, because every method appends a
    /// path that starts with "/"; a value ending in "//" would otherwise produce a double slash.
    /// </summary>
    public AuthClient(HttpClient http, string mainBaseUrl)
    {
        _http = http;
        _mainBaseUrl = mainBaseUrl.TrimEnd('/');
    }

    /// <summary>
    /// First phone step: posts phone and device id and returns what the UI needs to choose a
    /// channel (bot link, activation links, allowed auth methods, call number, whether a code went
    /// out). A non-2xx status throws from EnsureOk before the body is read.
    /// </summary>
    public async Task<RequestCodeResult> RequestCodeAsync(string phone, string deviceId, CancellationToken ct = default)
    {
        // The request is passed as a factory, not an instance, because an HttpRequestMessage
        // cannot be sent twice; each retry attempt gets a fresh message and fresh JSON content.
        using var resp = await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/auth/request-code")
        {
            Content = JsonContent.Create(new PhoneBody { Phone = phone, DeviceId = deviceId, App = "buzz" }),
        }, ct).ConfigureAwait(false);
        await EnsureOk(resp, ct).ConfigureAwait(false);
        // A 2xx response whose body is the JSON literal null is treated as a protocol error with
        // the client-side status -1, the same marker used for every failure that has no HTTP
        // status.
        var d = await resp.Content.ReadFromJsonAsync<RequestCodeDto>(ct).ConfigureAwait(false)
            ?? throw new AuthException(-1, "empty request-code response");
        // Activation links are copied only when the server sent the object; either link inside may
        // still be null.
        var links = d.ActivationLinks is null ? null : new ActivationLinks(d.ActivationLinks.Telegram, d.ActivationLinks.Max);
        // code_sent: явно true/false (bool? = null, если сервер это поле не шлёт).
        return new RequestCodeResult(d.BotLink, d.BotUsername, d.Status, d.CodeSent, d.ActiveChannels, links,
            d.AuthMethods, d.CallVerifyNumber, d.CodeChannel, d.IsNewUser);
    }

    /// <summary>
    /// Способ 2 (приоритетный): клиент звонит, номер звонящего = личность.
    /// Сервер берёт номер Caller ID, решает вход/регистрацию, возвращает номер на который звонить.
    /// </summary>
    public async Task<RequestCallResult> RequestCallAsync(string phone, string deviceId, CancellationToken ct = default)
    {
        // Unlike the other sign-in calls there is no EnsureOk here: the body is read whatever the
        // status, so a server error comes back as a result with its error field rather than as an
        // AuthException.
        using var resp = await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Post,
            _mainBaseUrl + "/api/auth/request-call")
        {
            Content = JsonContent.Create(new PhoneBody { Phone = phone, DeviceId = deviceId, App = "buzz" }),
        }, ct).ConfigureAwait(false);
        // A null body becomes an empty DTO, so every field of the result is null except the ok
        // flag computed below.
        var d = await resp.Content.ReadFromJsonAsync<RequestCallDto>(ct).ConfigureAwait(false) ?? new RequestCallDto();
        // Explicit ok from the body wins; only when the server omits it does the HTTP status
        // decide. For example a 400 with {"error":"x"} gives ok=false and Error="x", while a 200
        // with an empty object gives ok=true.
        return new RequestCallResult(d.Ok ?? resp.IsSuccessStatusCode,
            d.VerifyNumber, d.TtlSec, d.ExpiresAt, d.Error);
    }

    /// <summary>Опрос статуса request-call: {verified, status}. На verified клиент получает access_token.</summary>
    public async Task<CheckCallResult> CheckCallAsync(string phone, CancellationToken ct = default)
    {
        // The phone is percent-escaped because it goes into the query string; a leading "+" would
        // otherwise be read as a space by the server.
        var url = _mainBaseUrl + "/api/auth/check-call?phone=" + Uri.EscapeDataString(phone);
        using var resp = await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
        await EnsureOk(resp, ct).ConfigureAwait(false);
        // Polling tolerates a null body: the empty DTO gives Verified=false and no token, which
        // the caller treats as "not yet".
        var d = await resp.Content.ReadFromJsonAsync<CheckCallDto>(ct).ConfigureAwait(false) ?? new CheckCallDto();
        var user = d.User is not null ? MapUser(d.User) : null;
        return new CheckCallResult(d.Verified, d.Status, d.AccessToken, user);
    }

    /// <summary>
    /// activated — юзер нажал Start в боте активации;
    /// codeReady — DM-код уже ушёл; autoLogin==true — вход в 1 тап.
    /// Старый сервер этих полей не шлёт: autoLogin будет null → 1 тап выключен.
    /// </summary>
    public async Task<ActivationStatus> CheckActivationAsync(string phone, CancellationToken ct = default)
    {
        var url = _mainBaseUrl + "/api/auth/check-activation?phone=" + Uri.EscapeDataString(phone);
        using var resp = await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
        await EnsureOk(resp, ct).ConfigureAwait(false);
        // Activated and CodeReady are plain bools, so when the body or the field is missing they
        // read as false; only AutoLogin keeps null to tell "absent" from "false".
        var d = await resp.Content.ReadFromJsonAsync<ActivationDto>(ct).ConfigureAwait(false) ?? new ActivationDto();
        var user = d.User is not null ? MapUser(d.User) : null;
        return new ActivationStatus(d.Activated, d.CodeReady, d.AutoLogin, d.AccessToken, user);
    }

    /// <summary>
    /// Exchanges the code from the code step for a token. A 2xx reply is only accepted when it
    /// holds both a non-empty token and a user object; anything less throws, so a returned
    /// VerifyResult always has both.
    /// </summary>
    public async Task<VerifyResult> VerifyAsync(string phone, string code, CancellationToken ct = default)
    {
        using var resp = await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/auth/verify")
        {
            Content = JsonContent.Create(new PhoneCodeBody { Phone = phone, Code = code }),
        }, ct).ConfigureAwait(false);
        await EnsureOk(resp, ct).ConfigureAwait(false);
        var d = await resp.Content.ReadFromJsonAsync<VerifyDto>(ct).ConfigureAwait(false)
            ?? throw new AuthException(-1, "empty verify response");
        if (string.IsNullOrEmpty(d.AccessToken) || d.User is null) throw new AuthException(-1, "verify: no token/user");
        return new VerifyResult(d.AccessToken, MapUser(d.User));
    }

    // ---- Вход по Email (один эндпоинт: новый email = регистрация без имени/телефона) ----

    /// <summary>Запросить входной код на email. Новый email → создаёт аккаунт. 429 = max_attempts.</summary>
    public async Task<RequestCodeEmailResult> RequestCodeEmailAsync(string email, string deviceId, CancellationToken ct = default)
    {
        // Starts email sign-in; the returned poll token is what CheckEmailMagicAsync needs, and
        // the same email plus the received code is what VerifyEmailCodeAsync needs. Rate limiting
        // surfaces as AuthException with status 429 from EnsureOk.
        using var resp = await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/auth/request-code-email")
        {
            Content = JsonContent.Create(new EmailBody { Email = email, DeviceId = deviceId }),
        }, ct).ConfigureAwait(false);
        await EnsureOk(resp, ct).ConfigureAwait(false);
        var d = await resp.Content.ReadFromJsonAsync<RequestCodeEmailDto>(ct).ConfigureAwait(false)
            ?? throw new AuthException(-1, "empty request-code-email response");
        // Missing fields get fixed defaults: ok=false, status empty, channel "email". PollToken
        // stays null when absent, which leaves the magic-link poll unavailable for that attempt.
        return new RequestCodeEmailResult(d.Ok ?? false, d.Status ?? "", d.Channel ?? "email", d.PollToken);
    }

    /// <summary>
    /// Поллить вход по «волшебной ссылке»: пользователь нажал ссылку из письма в браузере —
    /// на него выдался свежий токен без кода. До того verified=false; когда true — verify_email_code
    /// не нужен.
    /// </summary>
    public async Task<CheckEmailMagicResult> CheckEmailMagicAsync(string pollToken, CancellationToken ct = default)
    {
        // Polls with the token from RequestCodeEmailAsync, escaped for the query string. Until the
        // link is opened the server answers verified=false, and this method returns that without
        // throwing.
        using var resp = await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Get,
            _mainBaseUrl + "/api/auth/check-email-magic?poll_token=" + Uri.EscapeDataString(pollToken)), ct).ConfigureAwait(false);
        await EnsureOk(resp, ct).ConfigureAwait(false);
        var d = await resp.Content.ReadFromJsonAsync<CheckEmailMagicDto>(ct).ConfigureAwait(false)
            ?? throw new AuthException(-1, "empty check-email-magic response");
        // Verified and IsNew default to false when absent; the user is mapped only when present,
        // so a verified result may still carry a null user if the server omits it.
        return new CheckEmailMagicResult(d.Verified ?? false, d.AccessToken, d.User is null ? null : MapUser(d.User), d.IsNew ?? false);
    }

    /// <summary>Ввести 6 цифр с письма → access_token.</summary>
    public async Task<VerifyResult> VerifyEmailCodeAsync(string email, string code, CancellationToken ct = default)
    {
        // Same contract as VerifyAsync: success requires both token and user, and VerifyDto is
        // shared between the two methods.
        using var resp = await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/auth/verify-email-code")
        {
            Content = JsonContent.Create(new EmailCodeBody { Email = email, Code = code }),
        }, ct).ConfigureAwait(false);
        await EnsureOk(resp, ct).ConfigureAwait(false);
        var d = await resp.Content.ReadFromJsonAsync<VerifyDto>(ct).ConfigureAwait(false)
            ?? throw new AuthException(-1, "empty verify-email response");
        if (string.IsNullOrEmpty(d.AccessToken) || d.User is null) throw new AuthException(-1, "verify-email: no token/user");
        return new VerifyResult(d.AccessToken, MapUser(d.User));
    }

    // ---- Yandex ID (redirect_uri = кастомная схема calvinix://oauth/yandex, confidential client) ----

    public async Task<OAuthResult> ExchangeYandexAsync(string code, string deviceId, CancellationToken ct = default)
    {
        // Ровно 30с. Endpoint не идемпотентен (код одноразовый), так что
        // retry grant-запроса бессмысленен — одна попытка.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels on either the caller's token or the 30-second timer. Only the
        // SendAsync below uses it; EnsureOk and the JSON read afterwards use the caller's token
        // alone.
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(30));
        HttpResponseMessage resp;
        try
        {
            // Sent directly rather than through SendWithRetryAsync, so a dropped connection is
            // never repeated with the same one-time code.
            resp = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Post,
                _mainBaseUrl + "/api/oauth/yandex/exchange")
            {
                Content = JsonContent.Create(new YandexExchangeBody
                {
                    Code = code, RedirectUri = "calvinix://oauth/yandex", DeviceId = deviceId,
                }),
            }, timeoutCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransientNet(ex) && !ct.IsCancellationRequested)
        {
            // The filter separates the two cancel sources: if the caller cancelled, the
            // OperationCanceledException propagates untouched; if only the 30-second timer fired,
            // or the network failed, the caller gets an AuthException with status -1 and the
            // flattened exception chain appended.
            throw new AuthException(-1, "Связь прервалась при входе через Яндекс — войдите ещё раз. " + Flatten(ex));
        }
        // The response is declared outside the try so the catch can stay narrow; this using block
        // then disposes it on every path, including the throws below.
        using (resp)
        {
            await EnsureOk(resp, ct).ConfigureAwait(false);
            var d = await resp.Content.ReadFromJsonAsync<OAuthExchangeDto>(ct).ConfigureAwait(false)
                ?? throw new AuthException(-1, "empty oauth response");
            if (string.IsNullOrEmpty(d.AccessToken) || d.User is null) throw new AuthException(-1, "oauth: no token/user");
            return new OAuthResult(d.AccessToken, MapUser(d.User), d.IsNew ?? false);
        }
    }

    /// <summary>
    /// Loads the current profile with a bearer token. A 401 or other non-2xx surfaces as
    /// AuthException with that status, and a 2xx without a user object throws with -1.
    /// </summary>
    public async Task<MeResponse> GetMeAsync(string accessToken, CancellationToken ct = default)
    {
        using var resp = await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Get, _mainBaseUrl + "/api/me")
        {
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken) },
        }, ct).ConfigureAwait(false);
        await EnsureOk(resp, ct).ConfigureAwait(false);
        var d = await resp.Content.ReadFromJsonAsync<MeDto>(ct).ConfigureAwait(false)
            ?? throw new AuthException(-1, "empty me response");
        if (d.User is null) throw new AuthException(-1, "me: no user");
        // AttributionLinked defaults to false when the server omits it.
        return new MeResponse(MapUser(d.User), d.AttributionLinked ?? false);
    }

    /// <summary>История покупок: оплаченные чеки (ЮKassa) → receipt_url (для фото), plan, сумма, дата.</summary>
    public async Task<IReadOnlyList<Receipt>> GetReceiptsAsync(string accessToken, CancellationToken ct = default)
    {
        // Returns the user's paid receipts, oldest-first or otherwise exactly as the server lists
        // them; no sorting is applied here.
        using var resp = await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Get, _mainBaseUrl + "/api/receipts")
        {
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken) },
        }, ct).ConfigureAwait(false);
        await EnsureOk(resp, ct).ConfigureAwait(false);
        var d = await resp.Content.ReadFromJsonAsync<ReceiptsDto>(ct).ConfigureAwait(false);
        // A null body or missing list yields an empty list rather than null. Kind defaults to
        // "subscription", and a paid_at of null or 0 becomes a null date via FromUnix.
        return (d?.Receipts ?? new()).Select(r => new Receipt(
            r.Id, r.ReceiptUrl, r.AmountRub, r.Plan, r.Kind ?? "subscription", FromUnix(r.PaidAt))).ToList();
    }

    /// <summary>Минимально поддерживаемая версия Windows с сервера (calvinix.ru/api/app/min-version).</summary>
    public async Task<string> GetMinSupportedWindowsAsync(CancellationToken ct = default)
    {
        // Never throws: no retry, and every failure maps to "0.0.0". The catch-all also covers
        // cancellation of the caller's token, which therefore returns "0.0.0" instead of an
        // OperationCanceledException.
        try
        {
            using var resp = await _http.GetAsync(_mainBaseUrl + "/api/app/min-version", ct).ConfigureAwait(false);
            // Non-2xx, a null body, a missing min_supported object or a missing windows field all
            // end as "0.0.0".
            if (!resp.IsSuccessStatusCode) return "0.0.0";
            var d = await resp.Content.ReadFromJsonAsync<MinVersionDto>(ct).ConfigureAwait(false);
            return d?.MinSupported?.Windows ?? "0.0.0";
        }
        catch
        {
            return "0.0.0"; // нет сети / эндпоинт недоступен → считаем, что обновление не требуется
        }
    }

    /// <summary>Конфиг офферта первого платежа; null — конфиг недоступен.</summary>
    public async Task<OnboardingOfferConfig?> GetOnboardingOfferAsync(CancellationToken ct = default)
    {
        try
        {
            // Same never-throw shape as the version check, but the fallback is null; the request
            // is built by hand so the platform header can be added.
            using var req = new HttpRequestMessage(HttpMethod.Get, _mainBaseUrl + "/api/config/auth-payment");
            req.Headers.Add("X-Platform", "windows");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var d = await resp.Content.ReadFromJsonAsync<AuthPaymentConfigDto>(ct).ConfigureAwait(false);
            return d?.OnboardingOffer;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// One attempt only: transport errors and cancellation propagate as their own exception types,
    /// while a non-2xx status becomes AuthException via EnsureOk.
    /// </summary>
    public async Task DeleteAccountAsync(string accessToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/account/delete");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        // An empty JSON object is sent as the body, so the POST carries content and a JSON content
        // type rather than nothing.
        req.Content = JsonContent.Create(new { });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        await EnsureOk(resp, ct).ConfigureAwait(false);
    }

    // ---- Привязка аккаунта: Яндекс / email / бот канала ----

    /// <summary>Привязать Яндекс: обменять код Яндекс-авторизации.</summary>
    public async Task<string?> LinkYandexAsync(string accessToken, string code, CancellationToken ct = default)
    {
        // Link calls share one shape: bearer-authenticated single send, then ReadLinkResultAsync,
        // returning null on success or an error code string; they do not throw on HTTP errors,
        // only on transport failure or cancellation.
        using var req = new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/account/link/yandex");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        // Anonymous-object property names are written in lowercase snake_case so they serialize to
        // the server's field names unchanged.
        req.Content = JsonContent.Create(new { code, redirect_uri = "calvinix://oauth/yandex" });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return await ReadLinkResultAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Привязать email — шаг 1: отправить код на письмо. 409 = уже занят, 429 = попытки исчерпаны.</summary>
    public async Task<string?> LinkEmailRequestAsync(string accessToken, string email, CancellationToken ct = default)
    {
        // Step one of email linking; step two is LinkEmailVerifyAsync with the same email and the
        // code from the letter.
        using var req = new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/account/link/email/request");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        req.Content = JsonContent.Create(new { email });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return await ReadLinkResultAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Привязать email — шаг 2: подтвердить 6-значным кодом.</summary>
    public async Task<string?> LinkEmailVerifyAsync(string accessToken, string email, string code, CancellationToken ct = default)
    {
        // Sends email and code together; the server checks the pair, so the email must match the
        // one from the request step.
        using var req = new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/account/link/email/verify");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        req.Content = JsonContent.Create(new { email, code });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return await ReadLinkResultAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Получить бот-ссылку привязки канала (без номера телефона).</summary>
    public async Task<string?> LinkBotLinkAsync(string accessToken, string channel, CancellationToken ct = default) =>
        (await LinkBotAsync(accessToken, channel, null, ct).ConfigureAwait(false)).Link;

    /// <summary>
    /// Ссылка привязки канала с подтверждением владения номером. Без <paramref name="phone"/>
    /// сервер может ответить needs_phone — чтобы привязать канал, нужно подтвердить свой номер телефона.
    /// <paramref name="phone"/> — нормализованный номер;
    /// сервер сверяет его с номером аккаунта.
    /// </summary>
    public async Task<BotLinkResult> LinkBotAsync(string accessToken, string channel, string? phone, CancellationToken ct = default)
    {
        // The phone parameter is appended only when non-empty, so null and "" both produce the
        // phone-less request.
        var url = _mainBaseUrl + "/api/account/link/bot?channel=" + Uri.EscapeDataString(channel);
        if (!string.IsNullOrEmpty(phone)) url += "&phone=" + Uri.EscapeDataString(phone);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        LinkRespDto? dto = null;
        // A body that is not JSON (for example an HTML error page) leaves the DTO null instead of
        // throwing, so the status code can still be reported.
        try { dto = await resp.Content.ReadFromJsonAsync<LinkRespDto>(ct).ConfigureAwait(false); } catch { /* ignore */ }
        // Success needs all three: 2xx, ok=true and a non-empty link. A 2xx with ok=true but no
        // link falls through to the failure branch.
        if (resp.IsSuccessStatusCode && dto?.Ok == true && !string.IsNullOrEmpty(dto.Link))
            return new BotLinkResult(dto.Link, dto.NeedsPhone, null);
        // On failure NeedsPhone is still passed on, so the caller can ask for a phone and retry.
        // With no parseable body the error becomes "http_" plus the status, e.g. a 502 gives
        // "http_502".
        return new BotLinkResult(null, dto?.NeedsPhone == true, dto?.Error ?? $"http_{(int)resp.StatusCode}");
    }

    /// <summary>Отвязка: kind = yandex | email | channel, value нужен только для channel ("max"|"telegram").</summary>
    public async Task<string?> UnlinkAsync(string accessToken, string kind, string value, CancellationToken ct = default)
    {
        // Value is always sent, even for kinds that ignore it, so callers pass an empty string
        // there.
        using var req = new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/account/unlink");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        req.Content = JsonContent.Create(new { kind, value });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return await ReadLinkResultAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>null = успех; иначе код ошибки сервера (cannot_remove_auth_method, max_attempts_reached, ...).</summary>
    private static async Task<string?> ReadLinkResultAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        LinkRespDto? dto = null;
        // Parse failure is swallowed for the same reason as in LinkBotAsync: the status code alone
        // must still yield an error string.
        try { dto = await resp.Content.ReadFromJsonAsync<LinkRespDto>(ct).ConfigureAwait(false); } catch { /* ignore */ }
        // Both checks are required: a 2xx whose body says ok=false, or has no ok field, is a
        // failure. For instance a 200 with {} returns "http_200", and a 409 with
        // {"ok":false,"error":"e"} returns "e".
        if (resp.IsSuccessStatusCode && dto?.Ok == true) return null;
        return dto?.Error ?? $"http_{(int)resp.StatusCode}";
    }

    /// <summary>
    /// Shared mapping from the wire user to the public User. The balance is truncated toward zero
    /// by the cast, so 12.9 tokens becomes 12; every Unix timestamp goes through FromUnix;
    /// subscription and linked accounts stay null when absent, while missing provider or channel
    /// lists inside linked accounts become empty lists.
    /// </summary>
    private static User MapUser(UserDto u) => new(
        u.Id, u.Phone, (long)u.BalanceTokens, FromUnix(u.TrialGiftExpiresAt), u.TrialDeniedReason,
        u.Subscription is null ? null : new Subscription(u.Subscription.Plan, u.Subscription.Status,
            u.Subscription.AutoRenew, FromUnix(u.Subscription.ExpiresAt),
            u.Subscription.DailyUsed, u.Subscription.DailyLimit, u.Subscription.PeriodUsed, u.Subscription.PeriodLimit,
            FromUnix(u.Subscription.DailyResetAt), FromUnix(u.Subscription.PeriodResetAt),
            FromUnix(u.Subscription.NextChargeAt)),
        u.LinkedAccounts is null ? null : new LinkedAccounts(
            u.LinkedAccounts.Providers ?? new(), u.LinkedAccounts.Channels ?? new(), u.LinkedAccounts.HasPhone),
        u.Email, u.HasReceipts ?? false);

    /// <summary>
    /// Only positive values convert; null, 0 and negatives all become null, so a server that sends
    /// 0 for "no date" is read as no date.
    /// </summary>
    private static DateTimeOffset? FromUnix(long? unix)
        => unix is > 0 ? DateTimeOffset.FromUnixTimeSeconds(unix.Value) : null;

    /// <summary>
    /// Turns a non-2xx response into AuthException with the real status code. The body is cut to
    /// its first 300 characters, so a 1,000-character error page contributes only its first 300
    /// characters to the message.
    /// </summary>
    private static async Task EnsureOk(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        throw new AuthException((int)resp.StatusCode, body.Length > 300 ? body[..300] : body);
    }

    /// <summary>Ретраи транспорта (до 3 попыток): юзер без интернета → понятное «Сеть недоступна».</summary>
    private async Task<HttpResponseMessage> SendWithRetryAsync(Func<HttpRequestMessage> make, CancellationToken ct, int attempts = 3)
    {
        // Holds the last transport exception so the final error can describe why the attempts
        // failed.
        Exception? last = null;
        for (var i = 0; i < attempts; i++)
        {
            // A response of any status returns immediately; only exceptions accepted by
            // IsTransientNet are retried, and an HTTP 500 is handed back, not retried.
            try { return await _http.SendAsync(make(), ct).ConfigureAwait(false); }
            catch (Exception ex) when (IsTransientNet(ex) && !ct.IsCancellationRequested)
            {
                last = ex;
                // Linear backoff before the next attempt and none after the last one: with 3
                // attempts the waits are 500 ms then 1000 ms, about 1.5 s in total. A cancel
                // during the wait throws OperationCanceledException out of the method.
                if (i < attempts - 1) await Task.Delay(TimeSpan.FromMilliseconds(500 * (i + 1)), ct).ConfigureAwait(false);
            }
        }
        // Reached only when every attempt failed with a transient error; the message is a fixed
        // network-unavailable text followed by the flattened chain of the last exception.
        throw new AuthException(-1, "Сеть недоступна (сервер calvinix.ru). " + Flatten(last));
    }

    /// <summary>
    /// TaskCanceledException and OperationCanceledException count as transient, so a timeout inside
    /// HttpClient is retried. A cancel from the caller's token is not caught by the retry loop and
    /// leaves it as OperationCanceledException, on any attempt.
    /// </summary>
    private static bool IsTransientNet(Exception ex) =>
        ex is HttpRequestException || ex is TaskCanceledException || ex is OperationCanceledException
        || ex is IOException || ex is System.Security.Authentication.AuthenticationException;

    /// <summary>
    /// Builds a readable cause chain from the outer exception inward, stopping after four messages;
    /// for example an HttpRequestException wrapping a socket error gives "outer → inner". A null
    /// exception yields an empty string.
    /// </summary>
    private static string Flatten(Exception? ex)
    {
        var parts = new List<string>();
        for (var e = ex; e != null && parts.Count < 4; e = e.InnerException) parts.Add(e.Message);
        return string.Join(" → ", parts);
    }

    // ---- DTO (snake_case как на сервере) ----
    private sealed record AuthPaymentConfigDto([property: JsonPropertyName("onboarding_offer")] OnboardingOfferConfig? OnboardingOffer);

    /// <summary>
    /// Holds minimum versions per platform; GetMinSupportedWindowsAsync reads only the windows
    /// entry.
    /// </summary>
    private sealed record MinVersionDto([property: JsonPropertyName("min_supported")] MinVersionPlatformsDto? MinSupported);
    private sealed record MinVersionPlatformsDto(
        [property: JsonPropertyName("macos")] string? Macos,
        [property: JsonPropertyName("windows")] string? Windows,
        [property: JsonPropertyName("ios")] string? Ios,
        [property: JsonPropertyName("android")] string? Android);

    /// <summary>
    /// Request body for both phone endpoints; the phone defaults to an empty string, while device
    /// id and app are nullable.
    /// </summary>
    private sealed class PhoneBody
    {
        [JsonPropertyName("phone")] public string Phone { get; set; } = "";
        [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
        [JsonPropertyName("app")] public string? App { get; set; }
    }

    private sealed class PhoneCodeBody
    {
        [JsonPropertyName("phone")] public string Phone { get; set; } = "";
        [JsonPropertyName("code")] public string Code { get; set; } = "";
    }

    /// <summary>
    /// Every field is nullable so that fields missing from the server's reply stay null and can be
    /// told apart from false or empty.
    /// </summary>
    private sealed class RequestCodeDto
    {
        [JsonPropertyName("bot_link")] public string? BotLink { get; set; }
        [JsonPropertyName("bot_username")] public string? BotUsername { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("code_sent")] public bool? CodeSent { get; set; }
        [JsonPropertyName("active_channels")] public List<string>? ActiveChannels { get; set; }
        [JsonPropertyName("activation_links")] public ActivationLinksDto? ActivationLinks { get; set; }
        [JsonPropertyName("auth_methods")] public List<string>? AuthMethods { get; set; }
        [JsonPropertyName("call_verify_number")] public string? CallVerifyNumber { get; set; }
        [JsonPropertyName("code_channel")] public string? CodeChannel { get; set; }
        [JsonPropertyName("is_new_user")] public bool? IsNewUser { get; set; }
    }

    private sealed class ActivationLinksDto
    {
        [JsonPropertyName("telegram")] public string? Telegram { get; set; }
        [JsonPropertyName("max")] public string? Max { get; set; }
    }

    /// <summary>
    /// Non-nullable flags read as false when missing; AutoLogin is nullable on purpose, as the
    /// method summary above explains.
    /// </summary>
    private sealed class ActivationDto
    {
        [JsonPropertyName("activated")] public bool Activated { get; set; }
        [JsonPropertyName("code_ready")] public bool CodeReady { get; set; }
        [JsonPropertyName("auto_login")] public bool? AutoLogin { get; set; }
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("user")] public UserDto? User { get; set; }
    }

    /// <summary>
    /// Ok is nullable so RequestCallAsync can fall back to the HTTP status when the server does not
    /// send it.
    /// </summary>
    private sealed class RequestCallDto
    {
        [JsonPropertyName("ok")] public bool? Ok { get; set; }
        [JsonPropertyName("verify_number")] public string? VerifyNumber { get; set; }
        [JsonPropertyName("ttl_sec")] public int? TtlSec { get; set; }
        [JsonPropertyName("expires_at")] public long? ExpiresAt { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }

    /// <summary>
    /// Verified is a plain bool, so a missing field means not verified.
    /// </summary>
    private sealed class CheckCallDto
    {
        [JsonPropertyName("verified")] public bool Verified { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("user")] public UserDto? User { get; set; }
    }

    /// <summary>
    /// Shared reply shape for phone and email code verification; both callers reject it unless
    /// token and user are present.
    /// </summary>
    private sealed class VerifyDto
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("user")] public UserDto? User { get; set; }
    }

    private sealed class EmailBody
    {
        [JsonPropertyName("email")] public string Email { get; set; } = "";
        [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
    }

    private sealed class EmailCodeBody
    {
        [JsonPropertyName("email")] public string Email { get; set; } = "";
        [JsonPropertyName("code")] public string Code { get; set; } = "";
    }

    /// <summary>
    /// All fields nullable; RequestCodeEmailAsync substitutes its own defaults.
    /// </summary>
    private sealed class RequestCodeEmailDto
    {
        [JsonPropertyName("ok")] public bool? Ok { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("channel")] public string? Channel { get; set; }
        [JsonPropertyName("poll_token")] public string? PollToken { get; set; }
    }

    /// <summary>
    /// Verified and IsNew are nullable here and default to false in CheckEmailMagicAsync.
    /// </summary>
    private sealed class CheckEmailMagicDto
    {
        [JsonPropertyName("verified")] public bool? Verified { get; set; }
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("user")] public UserDto? User { get; set; }
        [JsonPropertyName("is_new")] public bool? IsNew { get; set; }
    }

    private sealed class YandexExchangeBody
    {
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("redirect_uri")] public string RedirectUri { get; set; } = "";
        [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
    }

    private sealed class OAuthExchangeDto
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("user")] public UserDto? User { get; set; }
        [JsonPropertyName("is_new")] public bool? IsNew { get; set; }
    }

    private sealed class MeDto
    {
        [JsonPropertyName("user")] public UserDto? User { get; set; }
        [JsonPropertyName("attribution_linked")] public bool? AttributionLinked { get; set; }
    }

    /// <summary>
    /// Id is a plain long, so a missing id reads as 0. The balance arrives as a double and is
    /// truncated to whole tokens in MapUser.
    /// </summary>
    private sealed class UserDto
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("phone")] public string? Phone { get; set; }
        [JsonPropertyName("balance_tokens")] public double BalanceTokens { get; set; }
        [JsonPropertyName("trial_gift_expires_at")] public long? TrialGiftExpiresAt { get; set; }
        [JsonPropertyName("trial_denied_reason")] public string? TrialDeniedReason { get; set; }
        [JsonPropertyName("subscription")] public SubscriptionDto? Subscription { get; set; }
        [JsonPropertyName("linked_accounts")] public LinkedAccountsDto? LinkedAccounts { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("has_receipts")] public bool? HasReceipts { get; set; }
    }

    /// <summary>
    /// HasPhone is a plain bool and reads as false when missing; the two lists may be null and are
    /// replaced by empty lists in MapUser.
    /// </summary>
    private sealed class LinkedAccountsDto
    {
        [JsonPropertyName("providers")] public List<string>? Providers { get; set; }
        [JsonPropertyName("channels")] public List<string>? Channels { get; set; }
        [JsonPropertyName("has_phone")] public bool HasPhone { get; set; }
    }

    /// <summary>
    /// Common reply for link, unlink and bot-link calls. Ok and NeedsPhone are plain bools, so a
    /// missing field reads as false and ReadLinkResultAsync treats the call as failed.
    /// </summary>
    private sealed class LinkRespDto
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("result")] public string? Result { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("link")] public string? Link { get; set; }
        [JsonPropertyName("needs_phone")] public bool NeedsPhone { get; set; }
    }

    /// <summary>
    /// Usage and limit figures are nullable doubles passed straight through; the four timestamps
    /// are Unix seconds converted by FromUnix, and AutoRenew reads as false when absent.
    /// </summary>
    private sealed class SubscriptionDto
    {
        [JsonPropertyName("plan")] public string? Plan { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("auto_renew")] public bool AutoRenew { get; set; }
        [JsonPropertyName("expires_at")] public long? ExpiresAt { get; set; }
        [JsonPropertyName("next_charge_at")] public long? NextChargeAt { get; set; }
        [JsonPropertyName("daily_used_tokens")] public double? DailyUsed { get; set; }
        [JsonPropertyName("daily_limit")] public double? DailyLimit { get; set; }
        [JsonPropertyName("period_used_tokens")] public double? PeriodUsed { get; set; }
        [JsonPropertyName("period_limit")] public double? PeriodLimit { get; set; }
        [JsonPropertyName("daily_reset_at")] public long? DailyResetAt { get; set; }
        [JsonPropertyName("period_reset_at")] public long? PeriodResetAt { get; set; }
    }

    private sealed class ReceiptsDto
    {
        [JsonPropertyName("receipts")] public List<ReceiptDto>? Receipts { get; set; }
    }

    /// <summary>
    /// PaidAt is Unix seconds, and Kind may be null, in which case GetReceiptsAsync substitutes
    /// "subscription".
    /// </summary>
    private sealed class ReceiptDto
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("receipt_url")] public string? ReceiptUrl { get; set; }
        [JsonPropertyName("amount_rub")] public double? AmountRub { get; set; }
        [JsonPropertyName("plan")] public string? Plan { get; set; }
        [JsonPropertyName("kind")] public string? Kind { get; set; }
        [JsonPropertyName("paid_at")] public long? PaidAt { get; set; }
    }
}
