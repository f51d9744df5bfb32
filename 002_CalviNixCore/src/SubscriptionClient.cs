/*
 * Wraps the billing endpoints under /api/subscription and the promo check, sending each request
 * with an explicit Bearer token over one shared HttpClient and a trimmed base URL. Calls that
 * start or change a subscription (create, cancel, resume, retention accept) throw
 * SubscriptionException on a non-success status. Lookups (retention offer, plans, promo, personal
 * offer) and the renewal-reminder report absorb failures and return a neutral value such as null,
 * 0 or an unavailable offer. Private DTO classes map the snake_case JSON into the public result
 * records. PollActivationAsync uses AuthClient to re-read the profile until the expected plan is
 * active or a deadline passes.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace CalviNix.Core;

/// <summary>
/// Клиент биллинга (<c>/api/subscription/*</c> на main): явный <c>Bearer &lt;access_token&gt;</c>,
/// без client-side кэширования подписки.
/// Порт Android <c>SubscriptionNetworkClient</c> — те же пути и поля JSON.
/// </summary>
public sealed class SubscriptionClient : ISubscriptionClient
{
    /// <summary>
    /// Shared by every call; this class only sends through it and never disposes it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Stored without a trailing slash so that appending paths such as "/api/subscription/plans"
    /// never produces a double slash.
    /// </summary>
    private readonly string _mainBaseUrl;
    /// <summary>
    /// Used only by PollActivationAsync to read the profile together with its current subscription.
    /// </summary>
    private readonly AuthClient _auth;

    public SubscriptionClient(HttpClient http, string mainBaseUrl, AuthClient auth)
    {
        _http = http;
        _mainBaseUrl = mainBaseUrl.TrimEnd('/');
        _auth = auth;
    }

    /// <summary>
    /// Request body for create; Intro is skipped on write when null, while PromoCode has no such
    /// condition and is written as JSON null.
    /// </summary>
    private sealed class CreateBody
    {
        [JsonPropertyName("plan")]
        public string Plan { get; set; } = "";

        [JsonPropertyName("auto_renew")]
        public bool AutoRenew { get; set; }

        [JsonPropertyName("promo_code")]
        public string? PromoCode { get; set; }

        // Промо-подписка: опционально на бэке (игнор старыми билдами)
        [JsonPropertyName("intro"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Intro { get; set; }
    }

    /// <summary>
    /// Create response; a missing amount_rub reads as 0, while DiscountPercent stays null when
    /// absent, so no discount can be told apart from a zero discount.
    /// </summary>
    private sealed class CreateDto
    {
        [JsonPropertyName("payment_url")]
        public string? PaymentUrl { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("plan")]
        public string? Plan { get; set; }

        [JsonPropertyName("amount_rub")]
        public double AmountRub { get; set; }

        [JsonPropertyName("discount_percent")]
        public int? DiscountPercent { get; set; }
    }

    /// <summary>
    /// Retention offer response; only Available decides whether the price fields are passed on to
    /// the caller.
    /// </summary>
    private sealed class RetentionOfferDto
    {
        [JsonPropertyName("available")]
        public bool Available { get; set; }

        [JsonPropertyName("reason")]
        public string? Reason { get; set; }

        [JsonPropertyName("plan")]
        public string? Plan { get; set; }

        [JsonPropertyName("discount_percent")]
        public int DiscountPercent { get; set; }

        [JsonPropertyName("base_rub")]
        public double BaseRub { get; set; }

        [JsonPropertyName("offer_rub")]
        public double OfferRub { get; set; }

        [JsonPropertyName("saved_rub")]
        public double SavedRub { get; set; }

        [JsonPropertyName("next_charge_at")]
        public long? NextChargeAt { get; set; }
    }

    private sealed class RetentionAcceptDto
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("already_accepted")]
        public bool AlreadyAccepted { get; set; }

        [JsonPropertyName("discount_percent")]
        public int DiscountPercent { get; set; }

        [JsonPropertyName("next_charge_rub")]
        public double NextChargeRub { get; set; }
    }

    private sealed class PlansResponseDto
    {
        [JsonPropertyName("plans")]
        public List<PlanDto>? Plans { get; init; }
    }

    /// <summary>
    /// One catalog entry; entries with an empty Id or a PriceRub of 0 or less are dropped before
    /// merging.
    /// </summary>
    private sealed class PlanDto
    {
        [JsonPropertyName("id")]
        public string? Id { get; init; }

        [JsonPropertyName("price_rub")]
        public int PriceRub { get; init; }

        [JsonPropertyName("days")]
        public int Days { get; init; }

        [JsonPropertyName("label")]
        public string? Label { get; init; }
    }

    /// <summary>
    /// Personal offer response; Active and a positive DiscountPercent are both required before
    /// anything reaches the caller.
    /// </summary>
    private sealed class PersonalOfferDto
    {
        [JsonPropertyName("active")]
        public bool Active { get; set; }

        [JsonPropertyName("just_activated")]
        public bool JustActivated { get; set; }

        [JsonPropertyName("second_nudge")]
        public bool SecondNudge { get; set; }

        [JsonPropertyName("discount_percent")]
        public int DiscountPercent { get; set; }

        [JsonPropertyName("expires_at_ms")]
        public long ExpiresAtMs { get; set; }

        [JsonPropertyName("remaining_seconds")]
        public int RemainingSeconds { get; set; }

        [JsonPropertyName("first_period_only")]
        public bool FirstPeriodOnly { get; set; }

        [JsonPropertyName("note")]
        public string? Note { get; set; }

        [JsonPropertyName("plan_prices")]
        public List<PlanPriceDto>? PlanPrices { get; set; }
    }

    /// <summary>
    /// Per-plan price inside a personal offer; Plan defaults to an empty string when the JSON omits
    /// it.
    /// </summary>
    private sealed class PlanPriceDto
    {
        [JsonPropertyName("base_rub")]
        public int BaseRub { get; set; }

        [JsonPropertyName("discount_percent")]
        public int DiscountPercent { get; set; }

        [JsonPropertyName("discounted_rub")]
        public int DiscountedRub { get; set; }

        [JsonPropertyName("plan")]
        public string Plan { get; set; } = "";
    }

    /// <summary>
    /// Starts a subscription for planId and returns the server's payment details; unlike the
    /// lookups it throws SubscriptionException with the server's status code, or -1 for an empty
    /// body.
    /// </summary>
    public async Task<SubscriptionCreateResult> CreateAsync(
        string accessToken,
        string planId,
        bool autoRenew,
        string? promoCode = null,
        bool intro = false,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/subscription/create");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // Whitespace-only promo codes such as "  " become null, so the server never receives blank
        // text.
        var body = new CreateBody
        {
            Plan = planId,
            AutoRenew = autoRenew,
            PromoCode = string.IsNullOrWhiteSpace(promoCode) ? null : promoCode,
        };
        // опционально — бэк без `intro` работает как раньше (совместимость старых билдов)
        body.Intro = intro ? true : null;
        req.Content = JsonContent.Create(body);

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // The error body is cut to its first 300 characters, so a 2000-character error page yields
        // an exception message with only the first 300.
        if (!resp.IsSuccessStatusCode)
        {
            var snippet = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new SubscriptionException((int)resp.StatusCode,
                snippet.Length > 300 ? snippet[..300] : snippet);
        }
        // A response body of JSON null deserializes to null and becomes a -1 exception instead of
        // a null reference further on.
        var dto = await resp.Content.ReadFromJsonAsync<CreateDto>(ct).ConfigureAwait(false)
                  ?? throw new SubscriptionException(-1, "empty create response");

        // A missing status falls back to "pending" and a missing plan to the requested planId, so
        // a body of {} still yields a usable result.
        return new SubscriptionCreateResult(
            PaymentUrl: dto.PaymentUrl,
            Status: dto.Status ?? "pending",
            Plan: dto.Plan ?? planId,
            AmountRub: dto.AmountRub,
            DiscountPercent: dto.DiscountPercent);
    }

    /// <summary>
    /// Cancels the subscription through the shared empty-body POST; any non-success status throws.
    /// </summary>
    public async Task CancelAsync(string accessToken, CancellationToken ct = default)
    {
        await PostSimpleAsync("/api/subscription/cancel", accessToken, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws only on cancellation: HTTP errors, empty bodies and other exceptions all come back as
    /// an unavailable offer with a reason code.
    /// </summary>
    public async Task<RetentionOffer> GetRetentionOfferAsync(
        string accessToken,
        CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _mainBaseUrl + "/api/subscription/retention-offer");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // The reason carries the status, e.g. a 404 gives "http_404".
                return new RetentionOffer(false, "http_" + (int)resp.StatusCode, null, 0, 0, 0, 0, null);
            }
            var dto = await resp.Content.ReadFromJsonAsync<RetentionOfferDto>(ct).ConfigureAwait(false);
            if (dto is null || !dto.Available)
            {
                // An unavailable offer keeps the server's reason; a JSON null body or a missing
                // reason gives "empty".
                return new RetentionOffer(false, dto?.Reason ?? "empty", null, 0, 0, 0, 0, null);
            }
            return new RetentionOffer(
                true, null, dto.Plan, dto.DiscountPercent,
                dto.BaseRub, dto.OfferRub, dto.SavedRub, dto.NextChargeAt);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reached for transport failures and for malformed JSON alike, since every exception
            // other than cancellation is caught.
            return new RetentionOffer(false, "network", null, 0, 0, 0, 0, null);
        }
    }

    /// <summary>
    /// Accepts the retention offer; unlike the offer lookup, failures here throw
    /// SubscriptionException with the status and a body excerpt of at most 300 characters.
    /// </summary>
    public async Task<RetentionAcceptResult> AcceptRetentionOfferAsync(
        string accessToken,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/subscription/retention-offer/accept");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var snippet = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new SubscriptionException((int)resp.StatusCode,
                snippet.Length > 300 ? snippet[..300] : snippet);
        }
        var dto = await resp.Content.ReadFromJsonAsync<RetentionAcceptDto>(ct).ConfigureAwait(false)
                  ?? throw new SubscriptionException(-1, "empty accept response");
        return new RetentionAcceptResult(dto.Ok, dto.AlreadyAccepted, dto.DiscountPercent, dto.NextChargeRub);
    }

    // Каталог планов с сервера В РУБЛЯХ (/api/subscription/plans, как на Android
    // SubscriptionActivity.fetchRemotePlans). null = бэк недоступен/пустой → вызывающий код
    // остаётся на захардкоженном каталоге.
    public async Task<IReadOnlyList<SubscriptionPlan>?> FetchPlansAsync(
        string? accessToken = null,
        CancellationToken ct = default)
    {
        // The catch below also absorbs cancellation, so a cancelled fetch returns null instead of
        // throwing.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _mainBaseUrl + "/api/subscription/plans");
            // The token is optional: without one the catalog is requested with no Authorization
            // header.
            if (!string.IsNullOrEmpty(accessToken))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }
            var dto = await resp.Content.ReadFromJsonAsync<PlansResponseDto>(ct).ConfigureAwait(false);
            if (dto?.Plans is not { Count: > 0 })
            {
                return null; // пустой ответ → fallback
            }
            // Entries are filtered, merged through SubscriptionCatalog and dropped again where the
            // merge returns null; if every entry is dropped the result is an empty list rather
            // than null, e.g. [{id:"", price_rub:100}, {id:"x", price_rub:0}] gives an empty list.
            return dto.Plans
                .Where(p => !string.IsNullOrEmpty(p.Id) && p.PriceRub > 0)
                .Select(p => SubscriptionCatalog.MergeWithHardcoded(p.Id!, p.PriceRub, p.Days))
                .Where(p => p is not null)
                .Select(p => p!)
                .ToList();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resumes the subscription through the same empty-body POST as CancelAsync.
    /// </summary>
    public async Task ResumeAsync(string accessToken, CancellationToken ct = default)
    {
        await PostSimpleAsync("/api/subscription/resume", accessToken, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends an authorized POST with a "{}" JSON body to a path under the base URL; on failure the
    /// message is only the path plus " failed", and the response body is not read.
    /// </summary>
    private async Task PostSimpleAsync(string path, string accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        req.Content = JsonContent.Create(new { });

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            throw new SubscriptionException((int)resp.StatusCode, path + " failed");
        }
    }

    private sealed class PromoDto
    {
        [JsonPropertyName("valid")]
        public bool Valid { get; set; }

        [JsonPropertyName("bonus_percent")]
        public int BonusPercent { get; set; }

        [JsonPropertyName("premium_discount_percent")]
        public int PremiumDiscountPercent { get; set; }
    }

    /// <summary>
    /// Returns the promo percent, or 0 for a blank code, a failed or cancelled request, an
    /// unreadable body or an invalid code; a blank code sends no request at all.
    /// </summary>
    public async Task<int> CheckPromoAsync(string accessToken, string code, string purpose, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return 0;
        }
        // The code is URL-escaped, so "A&B" travels as "A%26B"; purpose is appended unescaped.
        var url = $"{_mainBaseUrl}/api/promo/check?code={Uri.EscapeDataString(code)}&purpose={purpose}";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return 0;
            }
            var dto = await resp.Content.ReadFromJsonAsync<PromoDto>(ct).ConfigureAwait(false);
            if (dto is null || !dto.Valid)
            {
                return 0;
            }
            // A positive bonus wins over the premium discount: bonus 10 with discount 20 returns
            // 10, while bonus 0 with discount 20 returns 20.
            return dto.BonusPercent > 0 ? dto.BonusPercent : dto.PremiumDiscountPercent;
        }
        catch
        {
            return 0;
        }
    }

    // Query для /api/subscription/personal-offer: activate=1 — только при явном показе
    // диалога оффера; winback добавляется лишь вместе с activate.
    public static string PersonalOfferQuery(bool activate, bool winback)
    {
        // For example (true, true) gives "?activate=1&winback=1", and (false, true) gives "".
        if (!activate)
        {
            return "";
        }
        return winback ? "?activate=1&winback=1" : "?activate=1";
    }

    /// <summary>
    /// Returns null for any failure, including cancellation, and for an inactive offer or one whose
    /// discount is 0 or below; winback is the last parameter, after ct.
    /// </summary>
    public async Task<PersonalOffer?> FetchPersonalOfferAsync(
        string accessToken,
        bool activate = false,
        CancellationToken ct = default,
        bool winback = false)
    {
        try
        {
            var query = PersonalOfferQuery(activate, winback);
            using var req = new HttpRequestMessage(HttpMethod.Get, _mainBaseUrl + "/api/subscription/personal-offer" + query);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }
            var dto = await resp.Content.ReadFromJsonAsync<PersonalOfferDto>(ct).ConfigureAwait(false);
            if (dto is null || !dto.Active || dto.DiscountPercent <= 0)
            {
                return null;
            }
            // A missing plan_prices list becomes an empty list, so the offer's price list is never
            // null.
            return new PersonalOffer(
                dto.DiscountPercent,
                dto.ExpiresAtMs,
                dto.RemainingSeconds,
                dto.FirstPeriodOnly,
                dto.Note,
                dto.JustActivated,
                dto.SecondNudge,
                (dto.PlanPrices ?? new()).Select(p => new OfferPlanPrice(p.Plan, p.BaseRub, p.DiscountPercent, p.DiscountedRub)).ToList());
        }
        catch
        {
            return null;
        }
    }

    // Паритет Android renewal-reminder/shown: факт показа окна напоминания о продлении
    // отправляется на бэк. Best-effort: ошибки глотаются.
    private sealed class RenewalReminderShownBody
    {
        [JsonPropertyName("next_charge_at")]
        public long NextChargeAt { get; set; }

        [JsonPropertyName("days_left")]
        public int DaysLeft { get; set; }

        [JsonPropertyName("idle_seconds")]
        public int IdleSeconds { get; set; }

        [JsonPropertyName("forced")]
        public bool Forced { get; set; }
    }

    /// <summary>
    /// Reports that the renewal reminder was shown; the response status is never checked and every
    /// exception, including cancellation, is swallowed, so callers cannot tell whether the report
    /// arrived.
    /// </summary>
    public async Task ReportRenewalReminderShownAsync(
        string accessToken,
        long nextChargeAt,
        int daysLeft,
        int idleSeconds,
        bool forced,
        CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _mainBaseUrl + "/api/subscription/renewal-reminder/shown");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // TryAddWithoutValidation adds the platform header without header-name checks and
            // returns false rather than throwing if it is rejected.
            req.Headers.TryAddWithoutValidation("X-App-Platform", "windows");
            req.Content = JsonContent.Create(new RenewalReminderShownBody
            {
                NextChargeAt = nextChargeAt,
                DaysLeft = daysLeft,
                IdleSeconds = idleSeconds,
                Forced = forced,
            });
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Поллинг профиля + подписки (GET /api/auth/me) до активации или таймаута (порт
    /// pollUntilActivated). Возвращает null — показать «оплата обрабатывается,
    /// обновите подписку вручную».
    /// </summary>
    public async Task<Subscription?> PollActivationAsync(
        string accessToken,
        string planId,
        TimeSpan timeout,
        TimeSpan interval,
        IClock? clock = null,
        CancellationToken ct = default)
    {
        // The clock decides the deadline and the activity check, but pauses use Task.Delay, so a
        // test clock does not shorten the real waits.
        clock ??= new SystemClock();
        // The deadline is fixed once; with a 60 s timeout and a 5 s interval there are about a
        // dozen checks, fewer when profile requests are slow, and a zero timeout returns null
        // without any request.
        var deadline = clock.Now + timeout;
        while (clock.Now < deadline)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Only AuthException is tolerated below; any other exception from GetMeAsync ends
                // polling and reaches the caller.
                var me = await _auth.GetMeAsync(accessToken, ct).ConfigureAwait(false);
                var sub = me.User.Subscription;
                // Success needs the subscription to be active at the current clock time and on the
                // requested plan, compared case-insensitively, so plan "X" matches "x".
                if (sub is not null && sub.IsActive(clock.Now) &&
                    string.Equals(sub.Plan, planId, StringComparison.OrdinalIgnoreCase))
                {
                    return sub;
                }
            }
            catch (AuthException)
            {
                // transient (сеть/5xx) — идём дальше до таймаута
            }
            // The pause also runs after a failed request and may carry the loop past the deadline
            // before the next check.
            await Task.Delay(interval, ct).ConfigureAwait(false);
        }
        return null;
    }
}
