// Stand-in for the CalviNix server: the routes that AuthClient, SubscriptionClient, AnalyticsService,
// SttClient, BackendSelector and VkOAuth.StartUrl call, with the JSON fields their DTOs read, plus
// its own /stub/* routes through which a test plays the user's other side (the code that arrived,
// the bot's Start button, the phone call, the payment).
using System.Text.Json;

namespace CalviNix.StubServer;

public static class StubHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var s = new StubState();
        MapAuth(app, s);
        MapAccount(app, s);
        MapBilling(app, s);
        MapSpeechAndAnalytics(app, s);
        MapStubControls(app, s);
        return app;
    }

    private static DateTimeOffset Now => DateTimeOffset.UtcNow;

    private static async Task<JsonElement> Body(HttpRequest r)
    {
        try { return await r.ReadFromJsonAsync<JsonElement>(); }
        catch (JsonException) { return default; }
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool Flag(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static string? Bearer(HttpRequest r)
    {
        var h = r.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : null;
    }

    private static string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}";

    private static IResult Error(int status, string error, string message) =>
        Results.Json(new { ok = false, error, message }, statusCode: status);

    private static long? Unix(DateTimeOffset? t) => t?.ToUnixTimeSeconds();

    /// <summary>The user as /api/me and the sign-in answers carry it.</summary>
    private static object UserJson(StubUser u)
    {
        var sub = u.Subscription;
        return new
        {
            id = u.Id,
            phone = u.Phone,
            balance_tokens = u.Balance,
            trial_gift_expires_at = (long?)null,
            trial_denied_reason = (string?)null,
            subscription = sub is null ? null : new
            {
                plan = sub.Plan,
                status = sub.IsActive(Now) ? "active" : "expired",
                auto_renew = sub.AutoRenew,
                expires_at = Unix(sub.ExpiresAt),
                next_charge_at = sub.AutoRenew ? Unix(sub.ExpiresAt) : null,
                daily_used_tokens = sub.DailyUsed,
                daily_limit = sub.DailyLimit,
                period_used_tokens = sub.PeriodUsed,
                period_limit = sub.PeriodLimit,
                daily_reset_at = Unix(sub.DailyResetAt),
                period_reset_at = Unix(sub.PeriodResetAt),
            },
            linked_accounts = new { providers = u.Providers.ToList(), channels = u.Channels.ToList(), has_phone = u.Phone is not null },
            email = u.Email,
            has_receipts = u.Receipts.Count > 0,
        };
    }

    private static object SignedIn(StubState s, StubUser u, bool isNew) =>
        new { access_token = s.IssueToken(u), user = UserJson(u), is_new = isNew };

    private static void MapAuth(WebApplication app, StubState s)
    {
        app.MapPost("/api/auth/request-code", async (HttpRequest r) =>
        {
            var phone = Str(await Body(r), "phone");
            if (string.IsNullOrEmpty(phone)) return Error(400, "phone_required", "Укажите номер телефона");
            lock (s.Lock)
            {
                var isNew = !s.Users.Any(u => !u.Deleted && u.Phone == phone);
                // With the SMS gateway down the code goes through the messenger bot, once the user
                // presses Start there (/stub/bot-start).
                if (s.SmsDown)
                {
                    var start = Uri.EscapeDataString(phone.TrimStart('+'));
                    return Results.Json(new
                    {
                        bot_link = "https://t.me/calvinix_bot?start=" + start,
                        bot_username = "calvinix_bot",
                        status = "bot_activation",
                        code_sent = false,
                        active_channels = new[] { "telegram", "max" },
                        activation_links = new { telegram = "https://t.me/calvinix_bot?start=" + start, max = "https://max.ru/calvinix_bot?start=" + start },
                        auth_methods = new[] { "bot", "call" },
                        call_verify_number = StubState.CallVerifyNumber,
                        is_new_user = isNew,
                    });
                }
                s.SendCode(phone, "SMS");
                return Results.Json(new
                {
                    bot_link = "https://t.me/calvinix_bot",
                    bot_username = "calvinix_bot",
                    status = "code_sent",
                    code_sent = true,
                    auth_methods = new[] { "sms", "call" },
                    call_verify_number = StubState.CallVerifyNumber,
                    code_channel = "sms",
                    is_new_user = isNew,
                });
            }
        });

        app.MapGet("/api/auth/check-activation", (string phone) =>
        {
            lock (s.Lock)
            {
                if (!s.BotStarted.Contains(phone)) return Results.Json(new { activated = false, code_ready = false });
                // A known user who pressed Start signs in in one tap; a new one gets the code in the bot.
                var known = s.Users.FirstOrDefault(u => !u.Deleted && u.Phone == phone);
                if (known is not null)
                    return Results.Json(new { activated = true, code_ready = false, auto_login = true, access_token = s.IssueToken(known), user = UserJson(known) });
                if (!s.Codes.ContainsKey(phone)) s.SendCode(phone, "BOT");
                return Results.Json(new { activated = true, code_ready = true, auto_login = false });
            }
        });

        app.MapPost("/api/auth/verify", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var phone = Str(b, "phone") ?? "";
            lock (s.Lock)
            {
                if (!s.Codes.TryGetValue(phone, out var code) || code != Str(b, "code"))
                    return Error(400, "invalid_code", "Неверный код");
                s.Codes.Remove(phone);
                var (u, isNew) = s.GetOrCreate(x => x.Phone == phone, x => x.Phone = phone);
                return Results.Json(SignedIn(s, u, isNew));
            }
        });

        app.MapPost("/api/auth/request-call", async (HttpRequest r) =>
        {
            var phone = Str(await Body(r), "phone");
            if (string.IsNullOrEmpty(phone)) return Error(400, "phone_required", "Укажите номер телефона");
            lock (s.Lock) s.Called.Remove(phone);
            Console.WriteLine($"[CALL] {phone}: ждём звонка на {StubState.CallVerifyNumber}");
            return Results.Json(new { ok = true, verify_number = StubState.CallVerifyNumber, ttl_sec = 300, expires_at = Unix(Now.AddMinutes(5)) });
        });

        app.MapGet("/api/auth/check-call", (string phone) =>
        {
            lock (s.Lock)
            {
                if (!s.Called.Remove(phone)) return Results.Json(new { verified = false, status = "waiting" });
                var (u, _) = s.GetOrCreate(x => x.Phone == phone, x => x.Phone = phone);
                return Results.Json(new { verified = true, status = "verified", access_token = s.IssueToken(u), user = UserJson(u) });
            }
        });

        app.MapPost("/api/auth/request-code-email", async (HttpRequest r) =>
        {
            var email = Str(await Body(r), "email");
            if (string.IsNullOrEmpty(email) || !email.Contains('@')) return Error(400, "invalid_email", "Неверный e-mail");
            lock (s.Lock)
            {
                s.SendCode(email, "EMAIL");
                var poll = StubState.NewToken();
                s.EmailPolls[poll] = (email, false);
                Console.WriteLine($"[EMAIL] {email}: ссылка входа {BaseUrl(r)}/auth/email/magic?token={poll}");
                return Results.Json(new { ok = true, status = "code_sent", channel = "email", poll_token = poll });
            }
        });

        // The magic link from the e-mail, opened in the user's browser.
        app.MapGet("/auth/email/magic", (string token) =>
        {
            lock (s.Lock)
            {
                if (!s.EmailPolls.TryGetValue(token, out var p)) return Results.NotFound();
                s.EmailPolls[token] = (p.Email, true);
            }
            return Results.Content("<html><body><h2>Вход подтверждён — вернитесь в CalviNix.</h2></body></html>", "text/html; charset=utf-8");
        });

        app.MapGet("/api/auth/check-email-magic", (string poll_token) =>
        {
            lock (s.Lock)
            {
                if (!s.EmailPolls.TryGetValue(poll_token, out var p) || !p.Verified) return Results.Json(new { verified = false });
                s.EmailPolls.Remove(poll_token);
                s.Codes.Remove(p.Email);
                var (u, isNew) = s.GetOrCreate(x => x.Email == p.Email, x => x.Email = p.Email);
                return Results.Json(new { verified = true, access_token = s.IssueToken(u), user = UserJson(u), is_new = isNew });
            }
        });

        app.MapPost("/api/auth/verify-email-code", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var email = Str(b, "email") ?? "";
            lock (s.Lock)
            {
                if (!s.Codes.TryGetValue(email, out var code) || code != Str(b, "code"))
                    return Error(400, "invalid_code", "Неверный код");
                s.Codes.Remove(email);
                var (u, isNew) = s.GetOrCreate(x => x.Email == email, x => x.Email = email);
                return Results.Json(SignedIn(s, u, isNew));
            }
        });

        // Stand-in for the Yandex ID consent page: it hands a one-time code to the app's scheme.
        app.MapGet("/oauth/yandex/start", (string? device_id) =>
        {
            var code = StubState.NewToken();
            lock (s.Lock) s.YandexCodes[code] = "yandex:" + (device_id ?? code);
            return Results.Redirect("calvinix://oauth/yandex?code=" + code);
        });

        app.MapPost("/api/oauth/yandex/exchange", async (HttpRequest r) =>
        {
            var code = Str(await Body(r), "code") ?? "";
            lock (s.Lock)
            {
                if (!s.YandexCodes.Remove(code, out var identity)) return Error(400, "invalid_grant", "Код Яндекса недействителен");
                var (u, isNew) = s.GetOrCreate(x => x.Providers.Contains(identity), x => { x.Providers.Add(identity); x.Providers.Add("yandex"); });
                return Results.Json(SignedIn(s, u, isNew));
            }
        });

        // Stand-in for VK ID's Device Flow: the user is signed in at once and sent back to the app.
        app.MapGet("/oauth/vk/start", (string device_id) =>
        {
            lock (s.Lock)
            {
                var identity = "vk:" + device_id;
                var (u, isNew) = s.GetOrCreate(x => x.Providers.Contains(identity), x => { x.Providers.Add(identity); x.Providers.Add("vk"); });
                return Results.Redirect($"calvinix://oauth/vk?access_token={s.IssueToken(u)}&user_id={u.Id}&is_new={(isNew ? 1 : 0)}");
            }
        });
    }

    private static void MapAccount(WebApplication app, StubState s)
    {
        app.MapGet("/api/me", (HttpRequest r) =>
        {
            lock (s.Lock)
            {
                var u = s.ByToken(Bearer(r));
                return u is null ? Error(401, "unauthorized", "Войдите заново")
                    : Results.Json(new { user = UserJson(u), attribution_linked = u.Channels.Count > 0 });
            }
        });

        app.MapGet("/api/receipts", (HttpRequest r) =>
        {
            lock (s.Lock)
            {
                var u = s.ByToken(Bearer(r));
                if (u is null) return Error(401, "unauthorized", "Войдите заново");
                return Results.Json(new
                {
                    receipts = u.Receipts.Select(x => new
                    {
                        id = x.Id, receipt_url = $"{BaseUrl(r)}/receipts/{u.Id}/{x.Id}", amount_rub = x.AmountRub,
                        plan = x.Plan, kind = "subscription", paid_at = Unix(x.PaidAt),
                    }),
                });
            }
        });

        app.MapGet("/api/app/min-version", () => { lock (s.Lock) return Results.Json(new { min_supported = new { windows = s.MinWindowsVersion } }); });

        app.MapGet("/api/config/auth-payment", () => { lock (s.Lock) return Results.Json(new { onboarding_offer = s.OnboardingOffer }); });

        app.MapPost("/api/account/delete", (HttpRequest r) =>
        {
            lock (s.Lock)
            {
                var u = s.ByToken(Bearer(r));
                if (u is null) return Error(401, "unauthorized", "Войдите заново");
                u.Deleted = true;
                return Results.Json(new { ok = true });
            }
        });

        app.MapPost("/api/account/link/yandex", async (HttpRequest r) =>
        {
            var code = Str(await Body(r), "code") ?? "";
            lock (s.Lock)
            {
                var u = s.ByToken(Bearer(r));
                if (u is null) return Error(401, "unauthorized", "Войдите заново");
                if (!s.YandexCodes.Remove(code, out var identity)) return Error(400, "invalid_grant", "Код Яндекса недействителен");
                if (s.Users.Any(x => x != u && !x.Deleted && x.Providers.Contains(identity))) return Error(409, "already_linked", "Аккаунт уже привязан");
                u.Providers.Add(identity);
                u.Providers.Add("yandex");
                return Results.Json(new { ok = true, result = "linked" });
            }
        });

        app.MapPost("/api/account/link/email/request", async (HttpRequest r) =>
        {
            var email = Str(await Body(r), "email") ?? "";
            lock (s.Lock)
            {
                if (s.ByToken(Bearer(r)) is null) return Error(401, "unauthorized", "Войдите заново");
                if (s.Users.Any(x => !x.Deleted && x.Email == email)) return Error(409, "email_taken", "E-mail уже занят");
                s.SendCode(email, "EMAIL");
                return Results.Json(new { ok = true, result = "code_sent" });
            }
        });

        app.MapPost("/api/account/link/email/verify", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var email = Str(b, "email") ?? "";
            lock (s.Lock)
            {
                var u = s.ByToken(Bearer(r));
                if (u is null) return Error(401, "unauthorized", "Войдите заново");
                if (!s.Codes.TryGetValue(email, out var code) || code != Str(b, "code")) return Error(400, "invalid_code", "Неверный код");
                s.Codes.Remove(email);
                u.Email = email;
                return Results.Json(new { ok = true, result = "linked" });
            }
        });

        app.MapGet("/api/account/link/bot", (HttpRequest r, string channel, string? phone) =>
        {
            lock (s.Lock)
            {
                var u = s.ByToken(Bearer(r));
                if (u is null) return Error(401, "unauthorized", "Войдите заново");
                if (channel is not ("telegram" or "max")) return Error(400, "unknown_channel", "Неизвестный канал");
                // Linking a channel proves the number: without it the server asks for the phone.
                if (u.Phone is null || phone != u.Phone) return Results.Json(new { ok = false, needs_phone = true, error = "needs_phone" });
                u.Channels.Add(channel);
                var host = channel == "telegram" ? "https://t.me/calvinix_bot" : "https://max.ru/calvinix_bot";
                return Results.Json(new { ok = true, link = $"{host}?start=link_{u.Id}", needs_phone = false });
            }
        });

        app.MapPost("/api/account/unlink", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var kind = Str(b, "kind");
            lock (s.Lock)
            {
                var u = s.ByToken(Bearer(r));
                if (u is null) return Error(401, "unauthorized", "Войдите заново");
                switch (kind)
                {
                    case "yandex":
                        // The last way to sign in cannot go.
                        if (u.Phone is null && u.Email is null) return Error(400, "cannot_remove_auth_method", "Это единственный способ входа");
                        u.Providers.RemoveWhere(p => p.StartsWith("yandex", StringComparison.Ordinal));
                        break;
                    case "email":
                        if (u.Phone is null && !u.Providers.Contains("yandex")) return Error(400, "cannot_remove_auth_method", "Это единственный способ входа");
                        u.Email = null;
                        break;
                    case "channel":
                        u.Channels.Remove(Str(b, "value") ?? "");
                        break;
                    default:
                        return Error(400, "unknown_kind", "Неизвестный способ");
                }
                return Results.Json(new { ok = true, result = "unlinked" });
            }
        });
    }

    /// <summary>Discount of the personal offer for a plan: yearly never more than 20 %, weekly none.</summary>
    private static int OfferPercentFor(string plan, int percent) =>
        plan switch { "premium_weekly" => 0, "premium_yearly" => Math.Min(20, percent), _ => percent };

    private static int Discounted(int rub, int pct) => (int)Math.Round(rub * (100 - pct) / 100.0);

    private static void MapBilling(WebApplication app, StubState s)
    {
        app.MapGet("/api/subscription/plans", () =>
            Results.Json(new { plans = StubState.Plans.Select(p => new { id = p.Id, price_rub = p.PriceRub, days = p.Days, label = p.Label }) }));

        app.MapPost("/api/subscription/create", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var planId = Str(b, "plan") ?? "";
            var intro = Flag(b, "intro");
            lock (s.Lock)
            {
                var u = s.ByToken(Bearer(r));
                if (u is null) return Error(401, "unauthorized", "Войдите заново");
                if (u.Subscription?.IsActive(Now) == true) return Error(409, "already_active", "Подписка уже активна");
                var plan = StubState.Plans.FirstOrDefault(p => p.Id == planId);
                if (plan is null) return Error(400, "unknown_plan", "Неизвестный тариф");
                int pct = 0, amount, days = plan.Days;
                var offerCfg = s.OnboardingOffer;
                if (intro)
                {
                    if (offerCfg["intro_enabled"] is not true || (string)offerCfg["intro_plan"] != planId)
                        return Error(400, "intro_unavailable", "Вводное предложение недоступно");
                    amount = (int)offerCfg["intro_price_rub"];
                    days = (int)offerCfg["intro_days"];
                }
                else
                {
                    var promo = Str(b, "promo_code");
                    if (promo is not null && s.Promos.TryGetValue(promo, out var promoPct)) pct = promoPct;
                    else if (u.Offer is { } o && o.ExpiresAt > Now) pct = OfferPercentFor(planId, o.Percent);
                    amount = Discounted(plan.PriceRub, pct);
                }
                var pay = new StubPayment(StubState.NewToken(), u.Id, planId, amount, pct, Flag(b, "auto_renew"), days);
                s.Payments[pay.Id] = pay;
                s.LastPayment = pay;
                return Results.Json(new
                {
                    payment_url = $"{BaseUrl(r)}/pay/{pay.Id}", status = "pending", plan = planId, amount_rub = amount,
                    discount_percent = pct > 0 ? pct : (int?)null,
                });
            }
        });

        // The payment page: a stand-in charges nothing; only a test's own call marks it paid.
        app.MapGet("/pay/{id}", (string id) =>
        {
            lock (s.Lock)
            {
                if (!s.Payments.TryGetValue(id, out var p)) return Results.NotFound();
                return Results.Content(
                    $"<html><body><h2>Оплата CalviNix (стенд)</h2><p>Тариф {p.Plan}, сумма {p.AmountRub} ₽.</p>" +
                    "<p>Это стенд: деньги не списываются, и оплатить здесь нельзя.</p></body></html>", "text/html; charset=utf-8");
            }
        });

        app.MapPost("/api/subscription/cancel", (HttpRequest r) => SetAutoRenew(s, r, false));
        app.MapPost("/api/subscription/resume", (HttpRequest r) => SetAutoRenew(s, r, true));

        app.MapGet("/api/subscription/retention-offer", (HttpRequest r) =>
        {
            lock (s.Lock)
            {
                var u = s.ByToken(Bearer(r));
                if (u is null) return Error(401, "unauthorized", "Войдите заново");
                var sub = u.Subscription;
                if (sub is null || !sub.IsActive(Now)) return Results.Json(new { available = false, reason = "no_subscription" });
                if (!sub.AutoRenew) return Results.Json(new { available = false, reason = "auto_renew_off" });
                if (u.RetentionAccepted) return Results.Json(new { available = false, reason = "already_accepted" });
                var baseRub = StubState.Plans.First(p => p.Id == sub.Plan).PriceRub;
                var offer = Discounted(baseRub, 30);
                return Results.Json(new
                {
                    available = true, plan = sub.Plan, discount_percent = 30, base_rub = baseRub, offer_rub = offer,
                    saved_rub = baseRub - offer, next_charge_at = Unix(sub.ExpiresAt),
                });
            }
        });

        app.MapPost("/api/subscription/retention-offer/accept", (HttpRequest r) =>
        {
            lock (s.Lock)
            {
                var u = s.ByToken(Bearer(r));
                if (u is null) return Error(401, "unauthorized", "Войдите заново");
                var sub = u.Subscription;
                if (sub is null || !sub.IsActive(Now)) return Error(400, "no_subscription", "Нет активной подписки");
                var baseRub = StubState.Plans.First(p => p.Id == sub.Plan).PriceRub;
                var already = u.RetentionAccepted;
                u.RetentionAccepted = true;
                sub.NextChargeDiscount = 30;
                sub.AutoRenew = true;
                return Results.Json(new { ok = true, already_accepted = already, discount_percent = 30, next_charge_rub = Discounted(baseRub, 30) });
            }
        });

        app.MapGet("/api/promo/check", (HttpRequest r, string code, string? purpose) =>
        {
            lock (s.Lock)
            {
                if (s.ByToken(Bearer(r)) is null) return Error(401, "unauthorized", "Войдите заново");
                return s.Promos.TryGetValue(code, out var pct)
                    ? Results.Json(new { valid = true, bonus_percent = 0, premium_discount_percent = pct })
                    : Results.Json(new { valid = false, bonus_percent = 0, premium_discount_percent = 0 });
            }
        });

        app.MapGet("/api/subscription/personal-offer", (HttpRequest r, string? activate, string? winback) =>
        {
            lock (s.Lock)
            {
                var u = s.ByToken(Bearer(r));
                if (u is null) return Error(401, "unauthorized", "Войдите заново");
                if (u.Subscription?.IsActive(Now) == true) return Results.Json(new { active = false });
                var justActivated = false;
                // The offer starts when the app first shows it; a lapsed subscriber gets the win-back size.
                if ((u.Offer is null || u.Offer.ExpiresAt <= Now) && activate == "1")
                {
                    var wb = winback == "1" && u.Subscription is not null;
                    u.Offer = new StubOffer(wb ? 40 : 30, Now.AddHours(24), wb);
                    justActivated = true;
                }
                var o = u.Offer;
                if (o is null || o.ExpiresAt <= Now) return Results.Json(new { active = false });
                return Results.Json(new
                {
                    active = true, just_activated = justActivated, second_nudge = false, discount_percent = o.Percent,
                    expires_at_ms = o.ExpiresAt.ToUnixTimeMilliseconds(), remaining_seconds = (int)(o.ExpiresAt - Now).TotalSeconds,
                    first_period_only = true, note = o.Winback ? "Скидка за возвращение" : (string?)null,
                    plan_prices = StubState.Plans.Where(p => OfferPercentFor(p.Id, o.Percent) > 0).Select(p => new
                    {
                        plan = p.Id, base_rub = p.PriceRub, discount_percent = OfferPercentFor(p.Id, o.Percent),
                        discounted_rub = Discounted(p.PriceRub, OfferPercentFor(p.Id, o.Percent)),
                    }),
                });
            }
        });

        app.MapPost("/api/subscription/renewal-reminder/shown", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (s.Lock)
            {
                var u = s.ByToken(Bearer(r));
                if (u is null) return Error(401, "unauthorized", "Войдите заново");
                s.RenewalReports.Add(JsonSerializer.Serialize(new { user_id = u.Id, platform = r.Headers["X-App-Platform"].ToString(), report = b }));
                return Results.Json(new { ok = true });
            }
        });
    }

    private static IResult SetAutoRenew(StubState s, HttpRequest r, bool on)
    {
        lock (s.Lock)
        {
            var u = s.ByToken(Bearer(r));
            if (u is null) return Error(401, "unauthorized", "Войдите заново");
            if (u.Subscription is not { } sub || !sub.IsActive(Now)) return Error(400, "no_subscription", "Нет активной подписки");
            sub.AutoRenew = on;
            return Results.Json(new { ok = true });
        }
    }

    private static void MapSpeechAndAnalytics(WebApplication app, StubState s)
    {
        app.MapPost("/api/analytics/event", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (s.Lock) s.Events.Add(b.GetRawText());
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/client/error", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (s.Lock) s.Errors.Add(b.GetRawText());
            return Results.Json(new { ok = true });
        });

        // The STT server this stand-in assigns: itself, unless a test named another.
        app.MapGet("/api/stt/backend", (HttpRequest r) =>
        {
            lock (s.Lock) return Results.Json(new { id = "stt-1", url = s.AssignedSttUrl ?? BaseUrl(r), region = "local" });
        });

        app.MapPost("/api/openrouter/v1/chat/completions", async (HttpRequest r, CancellationToken ct) =>
        {
            var b = await Body(r);
            StubUser? u;
            lock (s.Lock)
            {
                u = s.ByToken(Bearer(r));
                if (u is null) return Error(401, "unauthorized", "Войдите заново");
                if (s.SttFailures > 0)
                {
                    s.SttFailures--;
                    return Error(503, "stt_unavailable", "Сервер распознавания перегружен");
                }
                var sub = u.Subscription is { } x && x.IsActive(Now) ? x : null;
                if (sub is not null && sub.DailyUsed >= sub.DailyLimit && u.Balance <= 0)
                    return Results.Json(new
                    {
                        error = "daily_limit_reached", balance = u.Balance, daily_reset_at = Unix(sub.DailyResetAt),
                        user_message = "Дневной лимит подписки исчерпан.",
                    }, statusCode: 402);
                if (sub is null && u.Balance <= 0)
                    return Results.Json(new
                    {
                        error = "insufficient_balance", balance = u.Balance,
                        user_message = "Недостаточно средств — оформите подписку, чтобы продолжить.",
                    }, statusCode: 402);
            }
            return await Transcribe(b, ct, tokens =>
            {
                lock (s.Lock)
                {
                    if (u.Subscription is { } sub && sub.IsActive(Now)) { sub.DailyUsed += tokens; sub.PeriodUsed += tokens; }
                    else u.Balance = Math.Max(0, u.Balance - tokens);
                }
            });
        });

        app.MapPost("/api/onboarding/test-transcribe", async (HttpRequest r, CancellationToken ct) =>
        {
            var device = r.Headers["X-Device-Id"].ToString();
            if (string.IsNullOrEmpty(device)) return Error(400, "device_required", "Нет X-Device-Id");
            lock (s.Lock)
            {
                var tries = s.OnboardingTries.GetValueOrDefault(device);
                if (tries >= 3)
                    return Results.Json(new { error = "onboarding_limit", balance = 0, user_message = "Пробные распознавания закончились — войдите в аккаунт." }, statusCode: 402);
                s.OnboardingTries[device] = tries + 1;
            }
            return await Transcribe(await Body(r), ct, _ => { });
        });
    }

    /// <summary>Recognizes the input_audio of a chat request and answers as a chat completion.</summary>
    private static async Task<IResult> Transcribe(JsonElement body, CancellationToken ct, Action<double> charge)
    {
        string? data = null;
        if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("messages", out var messages))
            foreach (var m in messages.EnumerateArray())
                if (m.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
                    foreach (var c in content.EnumerateArray())
                        if (Str(c, "type") == "input_audio" && c.TryGetProperty("input_audio", out var audio))
                            data = Str(audio, "data");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(data ?? ""); }
        catch (FormatException) { return Error(400, "bad_audio", "Аудио не в base64"); }
        if (bytes.Length == 0) return Error(400, "no_audio", "В запросе нет аудио");

        var heard = await Speech.RecognizeAsync(bytes, ct);
        if (heard is not { } h) return Error(422, "bad_audio", "Аудио не читается");
        var tokens = Math.Ceiling(h.Seconds * StubState.TokensPerAudioSecond);
        charge(tokens);
        return Results.Json(new
        {
            choices = new[] { new { message = new { role = "assistant", content = h.Text } } },
            usage = new { prompt_tokens = (int)tokens, completion_tokens = h.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length, cost_tokens = tokens },
        });
    }

    private static void MapStubControls(WebApplication app, StubState s)
    {
        app.MapGet("/stub/codes/last", (string to) => { lock (s.Lock) return s.LastCode.TryGetValue(to, out var c) ? Results.Json(new { code = c }) : Results.NotFound(); });
        app.MapPost("/stub/bot-start", (string phone) => { lock (s.Lock) s.BotStarted.Add(phone); return Results.Ok(); });
        app.MapPost("/stub/call", (string phone) => { lock (s.Lock) s.Called.Add(phone); return Results.Ok(); });
        app.MapPost("/stub/sms-down", (bool down) => { lock (s.Lock) s.SmsDown = down; return Results.Ok(); });
        app.MapPost("/stub/min-version", (string windows) => { lock (s.Lock) s.MinWindowsVersion = windows; return Results.Ok(); });
        app.MapPost("/stub/stt-backend", (string? url) => { lock (s.Lock) s.AssignedSttUrl = url; return Results.Ok(); });
        app.MapPost("/stub/stt-fail", (int count) => { lock (s.Lock) s.SttFailures = count; return Results.Ok(); });
        app.MapPost("/stub/onboarding-offer", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (s.Lock)
                foreach (var p in b.EnumerateObject())
                    s.OnboardingOffer[p.Name] = p.Value.ValueKind switch
                    {
                        JsonValueKind.True => true, JsonValueKind.False => false,
                        JsonValueKind.Number => p.Value.GetInt32(), _ => p.Value.GetString()!,
                    };
            return Results.Ok();
        });
        app.MapGet("/stub/payments/last", () => { lock (s.Lock) return s.LastPayment is { } p ? Results.Json(p) : Results.NotFound(); });
        app.MapPost("/stub/payments/{id}/pay", (string id) =>
        {
            lock (s.Lock)
            {
                var p = id == "last" ? s.LastPayment : s.Payments.GetValueOrDefault(id);
                if (p is null || p.Paid) return Results.NotFound();
                s.Activate(p, Now);
                return Results.Ok();
            }
        });
        app.MapPost("/stub/users/daily-used", (HttpRequest r, double value) =>
        {
            lock (s.Lock)
            {
                if (s.ByToken(Bearer(r))?.Subscription is not { } sub) return Results.NotFound();
                sub.DailyUsed = value;
                return Results.Ok();
            }
        });
        app.MapGet("/stub/analytics", () => { lock (s.Lock) return Results.Text("[" + string.Join(",", s.Events) + "]", "application/json"); });
        app.MapGet("/stub/errors", () => { lock (s.Lock) return Results.Text("[" + string.Join(",", s.Errors) + "]", "application/json"); });
        app.MapGet("/stub/renewal-reports", () => { lock (s.Lock) return Results.Text("[" + string.Join(",", s.RenewalReports) + "]", "application/json"); });
    }
}
