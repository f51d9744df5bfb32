/*
 * Integration tests that run Core clients against the shared stub server: the dictation pipeline
 * and analytics, authentication in every sign-in flow, and billing with subscriptions, retention
 * and personal offers. Each test signs in its own fresh user through the fixture, so account state
 * never carries over between tests. Stub switches such as the STT backend URL, SMS outage or
 * minimum version are reset in finally blocks, because all three classes share one server. Stub
 * endpoints under /stub simulate outside events, such as a payment being made, a call or the bot
 * being started, and also expose what the server recorded so tests can assert on it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CalviNix.Core;

namespace CalviNix.Core.Tests;

[Collection("stub")]
public class DictationThroughServerTests
{
    private readonly StubServerFixture _stub;

    public DictationThroughServerTests(StubServerFixture stub) => _stub = stub;

    /// <summary>
    /// The pipeline combines an STT client carrying a fixed system prompt, a backend selector for
    /// the stub server, and the given token store.
    /// </summary>
    private DictationPipeline Pipeline(ITokenStore tokens) =>
        new(new SttClient(_stub.Http, "Расшифруй дословно"), new BackendSelector(_stub.Http, _stub.Url), tokens);

    /// <summary>
    /// An in-memory store, seeded with a token only when one is given.
    /// </summary>
    private static ITokenStore Tokens(string? token)
    {
        var t = new KeyValueTokenStore(new InMemoryKeyValueStore());
        if (token is not null) t.SaveToken(token);
        return t;
    }

    [Fact]
    public async Task PaidUserGetsTheWordsOfTheAudio()
    {
        var (token, _) = await _stub.SignInAsync();
        // PayAsync gives the user an active subscription, which dictation needs.
        await _stub.PayAsync(token);
        var o = await Pipeline(Tokens(token)).RunAsync(StubServerFixture.Speech());
        Assert.Equal(DictationStatus.Ok, o.Status);
        Assert.Contains("little", o.Text);
        // A paid request succeeds at the first attempt on the main backend, and the stub reports a
        // usage of 201 tokens.
        Assert.Equal((1, "main"), (o.Diag!.Attempts, o.Diag.Backend));
        Assert.Equal(201, o.Usage!.CostTokens);
    }

    [Fact]
    public async Task BalanceAndDailyLimitRefusalsBecomeErrors()
    {
        var (unpaid, _) = await _stub.SignInAsync();
        var o = await Pipeline(Tokens(unpaid)).RunAsync(StubServerFixture.Speech());
        // An unpaid user gets an Error that is not the daily limit, and the outcome stays
        // retryable.
        Assert.Equal((DictationStatus.Error, false), (o.Status, o.IsDailyLimit));
        Assert.Equal("Недостаточно средств — оформите подписку, чтобы продолжить.", o.ErrorMessage);
        Assert.True(DictationOutcome.IsRetryable(o));

        var (paid, _) = await _stub.SignInAsync();
        await _stub.PayAsync(paid);
        // Setting the user's daily usage to 20000 through the stub makes the next request hit the
        // daily limit, which is not retryable.
        await _stub.PostAsync("/stub/users/daily-used?value=20000", paid);
        var limited = await Pipeline(Tokens(paid)).RunAsync(StubServerFixture.Speech());
        Assert.True(limited.IsDailyLimit);
        Assert.False(DictationOutcome.IsRetryable(limited));
    }

    [Fact]
    public async Task DownSttServerIsRetriedOnTheMainAddress()
    {
        var (token, _) = await _stub.SignInAsync();
        await _stub.PayAsync(token);
        // The STT backend is pointed at loopback port 9, where the connection is expected to fail.
        // The pipeline then retries on the main address and records two attempts with the reason
        // "network". Posting without a url in finally restores the default.
        await _stub.PostAsync("/stub/stt-backend?url=http://127.0.0.1:9");
        try
        {
            var o = await Pipeline(Tokens(token)).RunAsync(StubServerFixture.Speech());
            Assert.Equal(DictationStatus.Ok, o.Status);
            Assert.Equal((2, true, "network", "main"), (o.Diag!.Attempts, o.Diag.WasRetry, o.Diag.RetryReason, o.Diag.Backend));
        }
        finally
        {
            await _stub.PostAsync("/stub/stt-backend");
        }
    }

    [Fact]
    public async Task OnboardingTestRunsWithTheDeviceIdAlone()
    {
        // An onboarding test run needs no token: the device id alone lets the main backend
        // transcribe.
        var o = await Pipeline(Tokens(null)).RunAsync(StubServerFixture.Speech(), onboardingTest: true);
        Assert.Equal(DictationStatus.Ok, o.Status);
        Assert.Equal("main", o.Diag!.Backend);
    }

    [Fact]
    public async Task AnalyticsEventAndErrorArriveWithTheirFields()
    {
        var tokens = Tokens(null);
        // The version "1.4.27" is reported as client_app_build "27", its last component.
        var analytics = new AnalyticsService(_stub.Http, _stub.Url, tokens, "1.4.27");
        analytics.Track("test_event", new() { ["plan"] = "premium_monthly" });
        // A 1500-character message arrives cut to 1000 characters.
        analytics.ReportError("ctx", "network", new string('x', 1500), "+79000000000");
        var device = tokens.GetOrCreateDeviceId();
        JsonElement ev = default, err = default;
        // Track and ReportError deliver in the background, so this polls up to 50 times, 100 ms
        // apart, for about 5 s. default(JsonElement) has ValueKind Undefined, which is also what
        // FirstOrDefault returns while no record for this device has arrived.
        for (var i = 0; i < 50 && (ev.ValueKind == JsonValueKind.Undefined || err.ValueKind == JsonValueKind.Undefined); i++)
        {
            await Task.Delay(100);
            ev = (await _stub.Http.GetFromJsonAsync<JsonElement[]>(_stub.Url + "/stub/analytics"))!
                .FirstOrDefault(e => e.GetProperty("device_id").GetString() == device);
            err = (await _stub.Http.GetFromJsonAsync<JsonElement[]>(_stub.Url + "/stub/errors"))!
                .FirstOrDefault(e => e.GetProperty("device_id").GetString() == device);
        }
        Assert.Equal("test_event", ev.GetProperty("event").GetString());
        Assert.Equal("premium_monthly", ev.GetProperty("properties").GetProperty("plan").GetString());
        Assert.Equal("27", ev.GetProperty("properties").GetProperty("client_app_build").GetString());
        Assert.Equal(1000, err.GetProperty("message").GetString()!.Length);
        Assert.Equal("windows", err.GetProperty("client_os").GetString());
    }
}

[Collection("stub")]
public class AuthThroughServerTests
{
    private readonly StubServerFixture _stub;
    private readonly AuthClient _auth;

    public AuthThroughServerTests(StubServerFixture stub)
    {
        _stub = stub;
        _auth = new AuthClient(stub.Http, stub.Url);
    }

    [Fact]
    public async Task PhoneCodeSignsInAndWrongCodeIsRefused()
    {
        var phone = _stub.NewPhone();
        // A code request for a fresh phone sends the code and marks the user as new.
        var req = await _auth.RequestCodeAsync(phone, "dev");
        Assert.True(LoginChannelsLogic.IsCodeSent(req));
        Assert.True(req.IsNewUser);
        // A wrong code is refused with 400, and an invalid token on GetMeAsync with 401.
        var ex = await Assert.ThrowsAsync<AuthException>(() => _auth.VerifyAsync(phone, "000000x"));
        Assert.Equal(400, ex.StatusCode);
        var ok = await _auth.VerifyAsync(phone, await _stub.LastCodeAsync(phone));
        Assert.Equal(phone, ok.User.Phone);
        var me = await _auth.GetMeAsync(ok.AccessToken);
        // A newly registered user has no subscription and a zero balance.
        Assert.Equal((ok.User.Id, (Subscription?)null, 0L), (me.User.Id, me.User.Subscription, me.User.BalanceTokens));
        Assert.Equal(401, (await Assert.ThrowsAsync<AuthException>(() => _auth.GetMeAsync("bad"))).StatusCode);
    }

    [Fact]
    public async Task CallAndBotActivationSignIn()
    {
        var phone = _stub.NewPhone();
        var call = await _auth.RequestCallAsync(phone, "dev");
        Assert.Equal("+7 800 555-35-35", LoginChannelsLogic.DisplayCallNumber(call.VerifyNumber!));
        // Call verification stays unverified until the stub simulates the incoming call, after
        // which it returns a token.
        Assert.False((await _auth.CheckCallAsync(phone)).Verified);
        await _stub.PostAsync($"/stub/call?phone={Uri.EscapeDataString(phone)}");
        var called = await _auth.CheckCallAsync(phone);
        Assert.True(called.Verified && called.AccessToken is not null);

        await _stub.PostAsync("/stub/sms-down?down=true");
        try
        {
            var other = _stub.NewPhone();
            var req = await _auth.RequestCodeAsync(other, "dev");
            Assert.False(LoginChannelsLogic.IsCodeSent(req));
            Assert.Equal(2, LoginChannelsLogic.QrChannels(req).Count);
            Assert.True(LoginChannelsLogic.OffersCall(req));
            // Activation is not reported until the bot is started. After that the code is ready
            // and verifies as usual.
            Assert.False((await _auth.CheckActivationAsync(other)).Activated);
            await _stub.PostAsync($"/stub/bot-start?phone={Uri.EscapeDataString(other)}");
            var ready = await _auth.CheckActivationAsync(other);
            Assert.True(ready.CodeReady);
            await _auth.VerifyAsync(other, await _stub.LastCodeAsync(other));

            // This phone is already registered through the call flow, so starting the bot signs it
            // in at once with AutoLogin and no code.
            await _stub.PostAsync($"/stub/bot-start?phone={Uri.EscapeDataString(phone)}");
            var oneTap = await _auth.CheckActivationAsync(phone);
            Assert.True(oneTap.AutoLogin == true && oneTap.User!.Phone == phone);
        }
        finally
        {
            await _stub.PostAsync("/stub/sms-down?down=false");
        }
    }

    [Fact]
    public async Task EmailCodeAndMagicLink()
    {
        var email = $"u{Guid.NewGuid():N}@example.org";
        var req = await _auth.RequestCodeEmailAsync(email, "dev");
        // The poll token stays unverified until the code is entered or the magic link is opened.
        Assert.False((await _auth.CheckEmailMagicAsync(req.PollToken!)).Verified);
        var byCode = await _auth.VerifyEmailCodeAsync(email, await _stub.LastCodeAsync(email));
        Assert.Equal(email, byCode.User.Email);

        var again = await _auth.RequestCodeEmailAsync(email, "dev");
        (await _stub.Http.GetAsync($"{_stub.Url}/auth/email/magic?token={again.PollToken}")).EnsureSuccessStatusCode();
        var magic = await _auth.CheckEmailMagicAsync(again.PollToken!);
        Assert.True(magic.Verified);
        // The magic link signs in the account created by the code step, so it is not new and has
        // the same id.
        Assert.False(magic.IsNew);
        Assert.Equal(byCode.User.Id, magic.User!.Id);
    }

    [Fact]
    public async Task YandexAndVkCallbacks()
    {
        var noRedirect = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var yandex = await noRedirect.GetAsync($"{_stub.Url}/oauth/yandex/start?device_id=d1");
        // The start endpoint redirects with "code=...". One exchange signs the user in, and
        // reusing the code gives 400.
        var code = yandex.Headers.Location!.ToString().Split("code=")[1];
        var signed = await _auth.ExchangeYandexAsync(code, "d1");
        Assert.True(signed.IsNew);
        Assert.Contains("yandex", signed.User.LinkedAccounts!.Providers);
        Assert.Equal(400, (await Assert.ThrowsAsync<AuthException>(() => _auth.ExchangeYandexAsync(code, "d1"))).StatusCode);

        // The Location header of VK's start redirect is the app callback URL itself, which carries
        // the user id and token.
        var vk = await noRedirect.GetAsync(VkOAuth.StartUrl("dev vk", _stub.Url));
        var cb = VkOAuth.ParseCallback(vk.Headers.Location!.ToString());
        Assert.True(VkOAuth.IsCallback(vk.Headers.Location!.ToString()));
        Assert.Null(cb.Error);
        Assert.True(cb.IsNew);
        Assert.Equal(cb.UserId, (await _auth.GetMeAsync(cb.AccessToken!)).User.Id.ToString());
    }

    [Fact]
    public async Task ProfileConfigAndAccountLinks()
    {
        var (token, signed) = await _stub.SignInAsync();
        // The default minimum Windows version is "0.0.0". Raising it to 9.1.0 puts 1.0.0 below it,
        // and the finally block puts it back. An unreachable server also yields "0.0.0" instead of
        // throwing.
        Assert.Equal("0.0.0", await _auth.GetMinSupportedWindowsAsync());
        await _stub.PostAsync("/stub/min-version?windows=9.1.0");
        try { Assert.True(Semver.IsBelow("1.0.0", await _auth.GetMinSupportedWindowsAsync())); }
        finally { await _stub.PostAsync("/stub/min-version?windows=0.0.0"); }
        Assert.False((await _auth.GetOnboardingOfferAsync())!.Enabled);
        Assert.Equal("0.0.0", await new AuthClient(_stub.Http, "http://127.0.0.1:9").GetMinSupportedWindowsAsync());

        Assert.Empty(await _auth.GetReceiptsAsync(token));
        await _stub.PayAsync(token);
        // One payment leaves exactly one receipt: the monthly subscription at 790 ₽.
        var receipt = Assert.Single(await _auth.GetReceiptsAsync(token));
        Assert.Equal(("premium_monthly", 790.0, "subscription"), (receipt.Plan, receipt.AmountRub, receipt.Kind));

        // Linking the bot without a phone asks for one and gives no link. With the phone it
        // returns a t.me link, and the account is then marked as attribution-linked.
        var link = await _auth.LinkBotAsync(token, "telegram", null);
        Assert.True(link.NeedsPhone && link.Link is null);
        Assert.Null(await _auth.LinkBotLinkAsync(token, "max"));
        Assert.StartsWith("https://t.me/", (await _auth.LinkBotAsync(token, "telegram", signed.User.Phone)).Link);
        Assert.True((await _auth.GetMeAsync(token)).AttributionLinked);

        var email = $"l{Guid.NewGuid():N}@example.org";
        // The email link calls return null on success and an error code string such as
        // "invalid_code" on failure.
        Assert.Null(await _auth.LinkEmailRequestAsync(token, email));
        Assert.Equal("invalid_code", await _auth.LinkEmailVerifyAsync(token, email, "x"));
        Assert.Null(await _auth.LinkEmailVerifyAsync(token, email, await _stub.LastCodeAsync(email)));
        // Unlinking the email clears it from the profile.
        Assert.Null(await _auth.UnlinkAsync(token, "email", ""));
        Assert.Null((await _auth.GetMeAsync(token)).User.Email);

        await _auth.DeleteAccountAsync(token);
        // After deletion the old token is refused with 401.
        Assert.Equal(401, (await Assert.ThrowsAsync<AuthException>(() => _auth.GetMeAsync(token))).StatusCode);
    }
}

[Collection("stub")]
public class BillingThroughServerTests
{
    private readonly StubServerFixture _stub;
    private readonly SubscriptionClient _subs;

    public BillingThroughServerTests(StubServerFixture stub)
    {
        _stub = stub;
        _subs = new SubscriptionClient(stub.Http, stub.Url, new AuthClient(stub.Http, stub.Url));
    }

    [Fact]
    public async Task PurchaseActivatesOnlyOnceTheTestPays()
    {
        var (token, _) = await _stub.SignInAsync();
        // Promo codes match without regard to case, and an unknown code returns 0 percent.
        Assert.Equal(20, await _subs.CheckPromoAsync(token, "start20", "premium"));
        Assert.Equal(0, await _subs.CheckPromoAsync(token, "nope", "premium"));
        var created = await _subs.CreateAsync(token, "premium_3months", autoRenew: true, promoCode: "START20");
        // The amount is the plan price less the promo: 1592 is 1990 × 0.8. The payment stays
        // pending until the stub is told to pay.
        Assert.Equal((1592.0, 20, "pending"), (created.AmountRub, created.DiscountPercent, created.Status));
        Assert.Contains("/pay/", created.PaymentUrl);
        // With a 300 ms timeout and a 100 ms interval, polling an unpaid purchase returns null.
        Assert.Null(await _subs.PollActivationAsync(token, "premium_3months", TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(100)));

        // Polling starts before the payment so that the activation is picked up in the middle of a
        // poll.
        var poll = _subs.PollActivationAsync(token, "premium_3months", TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(100));
        await _stub.PostAsync("/stub/payments/last/pay");
        var sub = await poll;
        Assert.Equal(("premium_3months", true), (sub!.Plan, sub.IsActive(DateTimeOffset.UtcNow)));
        // Creating a second subscription while one is active is refused with 409.
        Assert.Equal(409, (await Assert.ThrowsAsync<SubscriptionException>(() => _subs.CreateAsync(token, "premium_weekly", true))).StatusCode);
    }

    [Fact]
    public async Task AutoRenewRetentionAndResume()
    {
        var (token, _) = await _stub.SignInAsync();
        // Before any subscription there is no retention offer, and cancelling throws.
        Assert.False((await _subs.GetRetentionOfferAsync(token)).Available);
        await Assert.ThrowsAsync<SubscriptionException>(() => _subs.CancelAsync(token));
        await _stub.PayAsync(token);
        var auth = new AuthClient(_stub.Http, _stub.Url);

        var offer = await _subs.GetRetentionOfferAsync(token);
        // The retention offer takes 30% off the 790 ₽ base: 790 × 0.7 = 553.
        Assert.Equal((true, 30, 790.0, 553.0), (offer.Available, offer.DiscountPercent, offer.BaseRub, offer.OfferRub));
        var accepted = await _subs.AcceptRetentionOfferAsync(token);
        Assert.Equal((true, false, 553.0), (accepted.Ok, accepted.AlreadyAccepted, accepted.NextChargeRub));
        // Accepting twice is reported as already accepted, and the offer then gives that as its
        // reason.
        Assert.True((await _subs.AcceptRetentionOfferAsync(token)).AlreadyAccepted);
        Assert.Equal("already_accepted", (await _subs.GetRetentionOfferAsync(token)).Reason);

        // Cancelling turns auto-renew off, and resuming turns it back on.
        await _subs.CancelAsync(token);
        Assert.False((await auth.GetMeAsync(token)).User.Subscription!.AutoRenew);
        await _subs.ResumeAsync(token);
        Assert.True((await auth.GetMeAsync(token)).User.Subscription!.AutoRenew);
    }

    [Fact]
    public async Task PlansPersonalOfferAndRenewalReport()
    {
        var plans = await _subs.FetchPlansAsync();
        // The plans fetched from the server match the hardcoded catalog id for id and in order. An
        // unreachable server gives null.
        Assert.Equal(SubscriptionCatalog.Hardcoded.Select(p => p.Id), plans!.Select(p => p.Id));
        Assert.Equal("Популярный", plans[1].Badge);
        Assert.Null(await new SubscriptionClient(_stub.Http, "http://127.0.0.1:9", new AuthClient(_stub.Http, _stub.Url)).FetchPlansAsync());

        var (token, _) = await _stub.SignInAsync();
        // The personal offer appears only when requested with activate: true. The first showing is
        // JustActivated with 30% off, so the monthly price is 553, and later fetches are not.
        Assert.Null(await _subs.FetchPersonalOfferAsync(token));
        var shown = await _subs.FetchPersonalOfferAsync(token, activate: true);
        Assert.Equal((30, true), (shown!.DiscountPercent, shown.JustActivated));
        Assert.Equal(553, shown.PlanPrices!.Single(p => p.Plan == "premium_monthly").DiscountedRub);
        Assert.False((await _subs.FetchPersonalOfferAsync(token))!.JustActivated);
        // A purchase made while the offer is active is charged the discounted 553 ₽. Once it is
        // paid, no personal offer is returned.
        Assert.Equal(553.0, (await _subs.CreateAsync(token, "premium_monthly", true)).AmountRub);
        await _stub.PostAsync("/stub/payments/last/pay");
        Assert.Null(await _subs.FetchPersonalOfferAsync(token, activate: true));

        // The stub records each renewal reminder report with platform "windows" and the days_left
        // value, here 3.
        await _subs.ReportRenewalReminderShownAsync(token, 1_900_000_000, 3, 905, forced: false);
        var reports = await _stub.Http.GetFromJsonAsync<JsonElement[]>(_stub.Url + "/stub/renewal-reports");
        Assert.Contains(reports!, r => r.GetProperty("platform").GetString() == "windows"
            && r.GetProperty("report").GetProperty("days_left").GetInt32() == 3);
    }
}
