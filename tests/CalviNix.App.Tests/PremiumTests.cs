/*
 * Drives the premium page, the offer window and the renewal reminder against the shared stub
 * server. Tests sign in stub users, then change server state through its /stub routes and wait for
 * the page to reflect it. Those routes mark the last payment paid or toggle the onboarding offer.
 * Prices follow from the stub catalog, the START20 promo and a 30% personal offer the page shows a
 * newly signed-in user, traced in the tests below.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CalviNix.Core;
using CalviNix.Core.Tests;
using static CalviNix.App.Tests.AppTestKit;

namespace CalviNix.App.Tests;

[Collection("stub")]
public class PremiumTests
{
    private readonly StubServerFixture _stub;

    public PremiumTests(StubServerFixture stub) => _stub = stub;

    private static async Task<MainWindow> PremiumPageAsync(AppServices svc)
    {
        var w = await OpenAsync(svc);
        Click(w, "NavPremium");
        // The stub catalog holds four plans, so the page is ready once four buttons tagged with a
        // premium_ plan id exist.
        await Until(() => w.GetVisualDescendants().OfType<Button>().Count(b => b.Tag is string id && id.StartsWith("premium_")) == 4);
        return w;
    }

    [AvaloniaFact]
    public async Task PlansComeFromTheServerAndFromTheCacheWhenItIsDown()
    {
        var svc = Services(_stub.Url);
        var w = await OpenAsync(svc);
        Assert.Equal(new[] { "Неделя", "Месяц", "3 месяца", "Год" }, Plans(w).Select(p => p.Title));
        // Opening with the server up stores the catalog JSON in settings, which the offline open
        // below reads.
        var cache = svc.Settings.PricingPlansCacheJson;
        Assert.Contains("premium_yearly", cache);
        w.Close();

        // The server is out of reach: a cached catalog (with its own price) stands in.
        svc.Settings.PricingPlansCacheJson = cache.Replace("\"PriceRub\":790", "\"PriceRub\":700");
        // The offline services open the same data folder, so the edited cache is there when the
        // catalog request fails, and the monthly card shows 700.
        var offline = await OpenAsync(Services("http://127.0.0.1:9", dataDir: svc.DataDir));
        Assert.Equal("700 ₽", Plans(offline).Single(p => p.Id == "premium_monthly").Price);
        offline.Close();
    }

    [AvaloniaFact]
    public async Task PromoCodeChangesThePrices()
    {
        var (token, _) = await _stub.SignInAsync();
        var w = await PremiumPageAsync(Services(_stub.Url, token));
        // START20 is 20% in the stub's promo table: 790 × 0.8 = 632 for the monthly plan, while
        // the weekly card stays at 390.
        Get<TextBox>(w, "PromoBox").Text = "START20";
        Click(ButtonWithText(w, "Применить"));
        await Until(() => Get<TextBlock>(w, "PremiumStatus").IsVisible);
        Assert.Equal("Промокод применён: −20%", Get<TextBlock>(w, "PremiumStatus").Text);
        var monthly = Plans(w).Single(p => p.Id == "premium_monthly");
        Assert.Equal(("632 ₽", "790 ₽"), (monthly.Price, monthly.CrossedOut));
        Assert.Equal("390 ₽", Plans(w).Single(p => p.Id == "premium_weekly").Price);
        Assert.Equal("Купить за 632 ₽", Get<TextBlock>(w, "BuyButtonLabel").Text);
        Assert.Contains("Стоимость подписки 632 ₽ за первый период", Get<TextBlock>(w, "LegalNote").Text);

        Get<TextBox>(w, "PromoBox").Text = "NOPE";
        Click(ButtonWithText(w, "Применить"));
        await Until(() => Get<TextBlock>(w, "PremiumStatus").Text == "Промокод не подошёл");
        // Without a promo code the personal offer the page activated applies again.
        Assert.Equal("Купить за 553 ₽", Get<TextBlock>(w, "BuyButtonLabel").Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task BuyWaitsForPaymentThenTheProfileShowsThePlan()
    {
        var (token, _) = await _stub.SignInAsync();
        var w = await PremiumPageAsync(Services(_stub.Url, token));
        // A newly signed-in user gets the 30% personal offer: 790 × 0.7 = 553 for the monthly
        // plan.
        await Until(() => Get<Border>(w, "OfferBanner").IsVisible);
        Assert.StartsWith("Персональная скидка −30%", Get<TextBlock>(w, "OfferBannerText").Text);
        Assert.Equal("553 ₽", Plans(w).Single(p => p.Id == "premium_monthly").Price);

        // Plan cards are found by their Tag holding the plan id; clicking one selects it for Buy.
        Click(w.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Tag, "premium_3months")));
        Assert.True(Plans(w).Single(p => p.Id == "premium_3months").Selected);
        Click(w, "BuyButton");
        await Until(() => Get<TextBlock>(w, "PremiumStatus").Text?.StartsWith("Ожидаем оплату") == true);
        Assert.False(Get<Border>(w, "SubscriptionCard").IsVisible);
        // Marking the payment paid goes through StubState.Activate, which also clears the user's
        // offer, matching the banner hiding below.
        await _stub.PostAsync("/stub/payments/last/pay");
        // The paid state arrives only when the page polls for it, so this wait gets a longer 30 s
        // timeout.
        await Until(() => Get<TextBlock>(w, "PremiumStatus").Text == "Подписка активна — спасибо!", 30000);
        Assert.Equal("Подписка: 3 месяца", Get<TextBlock>(w, "SubscriptionPlanLabel").Text);
        Assert.False(Get<Border>(w, "OfferBanner").IsVisible);
        Assert.Equal("Отключить автопродление", Get<Button>(w, "AutoRenewButton").Content);

        // Buying the plan already held is refused with the current-plan status.
        Click(w, "BuyButton");
        Assert.Equal("Текущий план", Get<TextBlock>(w, "PremiumStatus").Text);
        w.Close();
    }

    private static async Task ConfirmAsync(MainWindow w, bool ok)
    {
        // Each confirmation step is a new overlay, so the step waits for it before pressing OK or
        // Cancel.
        await Until(() => Get<Grid>(w, "ConfirmOverlay").IsVisible);
        Click(w, ok ? "ConfirmOkBtn" : "ConfirmCancelBtn");
    }

    [AvaloniaFact]
    public async Task AutoRenewOffGoesThroughBenefitsAndTheRetentionOffer()
    {
        var token = await PaidUserAsync(_stub);
        var w = await PremiumPageAsync(Services(_stub.Url, token));
        await Until(() => Get<Button>(w, "AutoRenewButton").IsVisible);

        // Turning auto-renew off takes three confirmations: the question, a benefits reminder,
        // then the 30% retention offer. Accepting the offer keeps auto-renew on.
        Click(w, "AutoRenewButton");
        await Until(() => Get<Grid>(w, "ConfirmOverlay").IsVisible);
        Assert.Equal("Отключить автопродление?", Get<TextBlock>(w, "ConfirmTitle").Text);
        await ConfirmAsync(w, ok: true);
        Assert.Contains("Диктуй без ограничений", Get<TextBlock>(w, "ConfirmMessage").Text);
        await ConfirmAsync(w, ok: true);
        await Until(() => Get<TextBlock>(w, "ConfirmTitle").Text == "Останься со скидкой −30%");
        await ConfirmAsync(w, ok: true);
        await Until(() => Get<TextBlock>(w, "PremiumStatus").Text?.StartsWith("Скидка −30% применится") == true);
        Assert.Equal("Отключить автопродление", Get<Button>(w, "AutoRenewButton").Content);
        w.Close();

        // A second paid user declines the retention offer, which turns auto-renew off and marks
        // the subscription active without renewal.
        var declined = await PaidUserAsync(_stub);
        w = await PremiumPageAsync(Services(_stub.Url, declined));
        await Until(() => Get<Button>(w, "AutoRenewButton").IsVisible);
        Click(w, "AutoRenewButton");
        await ConfirmAsync(w, ok: true);
        await ConfirmAsync(w, ok: true);
        await Until(() => Get<TextBlock>(w, "ConfirmTitle").Text == "Останься со скидкой −30%");
        await ConfirmAsync(w, ok: false);
        await Until(() => Get<Button>(w, "AutoRenewButton").Content as string == "Включить автопродление");
        Assert.Equal("активна, без продления", Get<TextBlock>(w, "SubscriptionStatusLabel").Text);

        // Turning it back on needs no confirmation.
        Click(w, "AutoRenewButton");
        await Until(() => Get<Button>(w, "AutoRenewButton").Content as string == "Отключить автопродление");
        w.Close();
    }

    [AvaloniaFact]
    public async Task OfferWindowShowsTheOfferPlansAndClosesWhenASubscriptionIsActive()
    {
        var svc = Services(_stub.Url);
        Subscription? sub = null;
        // The offer lists only the monthly and three-month plans, so the window shows those two
        // cards and no weekly one.
        var offer = new PersonalOffer(30, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds(), 0, true, null, true, false,
            new[] { new OfferPlanPrice("premium_monthly", 790, 30, 553), new OfferPlanPrice("premium_3months", 1990, 30, 1393) });
        // The last argument supplies the current subscription; the window closes itself once that
        // returns an active one.
        var window = new OfferWindow(svc, offer, null, () => sub);
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Show();
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Месяц", texts);
        Assert.Contains("3 месяца", texts);
        Assert.DoesNotContain("Неделя", texts);
        Assert.Contains("Купить за 553 ₽", texts);

        // For 1.2 s with no subscription the window stays open; after the getter returns one, it
        // must close within 5 s.
        await Wait(1200);
        Assert.False(closed);
        sub = new Subscription("premium_monthly", "active", true, DateTimeOffset.UtcNow.AddDays(30));
        await Until(() => closed, 5000);
    }

    [AvaloniaFact]
    public async Task RenewalReminderShowsOncePerRenewal()
    {
        // Enables the stub's onboarding intro offer; the finally block turns it off again because
        // later tests share the stub.
        await _stub.PostAsync("/stub/onboarding-offer", body: new { enabled = true, intro_enabled = true });
        try
        {
            var (token, _) = await _stub.SignInAsync();
            // The intro purchase is created straight through the client and paid through the stub,
            // so the user starts with an auto-renewing subscription.
            await new SubscriptionClient(_stub.Http, _stub.Url, new AuthClient(_stub.Http, _stub.Url))
                .CreateAsync(token, "premium_monthly", autoRenew: true, intro: true);
            await _stub.PostAsync("/stub/payments/last/pay");
            // Only reports flagged forced are counted; the count taken before opening matters
            // because the shared stub keeps reports from earlier tests.
            async Task<int> Reports() => (await _stub.Http.GetFromJsonAsync<JsonElement[]>(_stub.Url + "/stub/renewal-reports"))!
                .Count(r => r.GetProperty("report").GetProperty("forced").GetBoolean());
            var before = await Reports();

            var svc = Services(_stub.Url, token);
            var w = await OpenAsync(svc);
            // Three days ahead: «через 2 дн.» or, within the same second, «через 3 дн.».
            await Until(() => Get<TextBlock>(w, "StatusLabel").Text?.StartsWith("Подписка продлится автоматически через") == true);
            // Polls for up to 50 × 100 ms for the reminder's forced report to arrive.
            for (var i = 0; i < 50 && await Reports() == before; i++) await Wait(100);
            Assert.Equal(before + 1, await Reports());
            w.Close();

            // Reopening on the same data folder shows no reminder and sends no new report, so
            // repeated opens within one renewal do not repeat it.
            var again = await OpenAsync(Services(_stub.Url, token, svc.DataDir));
            await Wait(500);
            Assert.Equal(before + 1, await Reports());
            Assert.DoesNotContain("Подписка продлится", Get<TextBlock>(again, "StatusLabel").Text);
            again.Close();
        }
        finally
        {
            await _stub.PostAsync("/stub/onboarding-offer", body: new { enabled = false, intro_enabled = false });
        }
    }
}
