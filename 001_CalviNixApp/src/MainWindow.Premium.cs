/*
 * Drives the premium page of the main window. It loads the signed-in user's profile and the plan
 * catalog, and it prices plans with a promo code or a personal offer. A purchase opens a payment
 * link in the browser and then polls for activation. Turning auto-renew off passes through a
 * benefits screen and a retention offer first. The fields hold the last loaded profile, promo and
 * offer state, which the card, banner and plan rendering read. OnShownAsync runs once after the
 * window opens and ends by checking for a renewal reminder now and every ten minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CalviNix.Core;
using CalviNix.Core.Localization;

namespace CalviNix.App;

/// <summary>Profile, plans, promo code, purchase, personal offer, subscription management, renewal reminder.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Key-value store entry holding the renewal (Unix seconds, from the reminder decision) that
    /// was last reminded, so the same renewal is not announced twice.
    /// </summary>
    private const string RenewalShownKey = "subscription_renewal_shown_for_unix";
    /// <summary>
    /// How often the timer started in OnShownAsync re-runs CheckRenewalReminderAsync.
    /// </summary>
    private static readonly TimeSpan RenewalCheckInterval = TimeSpan.FromMinutes(10);

    private User? _user;
    private Subscription? _subscription;
    private double? _balance;
    private DateTimeOffset? _trialExpires;
    private bool _updateRequired;
    /// <summary>
    /// Discount from the last promo check; zero means no code or a rejected one. _promoCode is kept
    /// only while this is positive, and it is the code sent with a purchase.
    /// </summary>
    private int _promoPercent;
    private string? _promoCode;
    /// <summary>
    /// Plan the buy button purchases; starts as the catalog default.
    /// </summary>
    private string _selectedPlanId = SubscriptionCatalog.Default.Id;
    private IReadOnlyList<PlanItem>? _lastRenderedPlans;
    private PersonalOffer? _offer;
    /// <summary>
    /// Ticks every second while the offer banner counts down; UpdateOfferBanner stops it once the
    /// offer may no longer be shown.
    /// </summary>
    private DispatcherTimer? _offerTimer;
    private DispatcherTimer? _renewalTimer;
    /// <summary>
    /// Limits the bot-linking prompt to one showing per window, since RefreshProfileAsync runs
    /// again on every window activation.
    /// </summary>
    private bool _relinkShown;

    /// <summary>First show: updates, the welcome page, minimum version, profile, plans, the renewal check.</summary>
    private async Task OnShownAsync()
    {
        // Updates start before anything else loads, so an update-first install can happen before
        // the profile and plans are fetched.
        await StartUpdatesAsync();
        var welcome = new WelcomeAttribution(_svc.KeyValueStore);
        if (welcome.ShouldOpen())
        {
            // Marked opened before the browser is launched, so a failed or slow launch does not
            // reopen the welcome page on a later show.
            welcome.MarkOpened();
            await OpenUrlAsync(WelcomeAttribution.MakeUrl(_svc.Tokens.GetOrCreateDeviceId()));
        }
        var min = await _svc.Auth.GetMinSupportedWindowsAsync();
        // True when this build's version is below the minimum the server supports.
        _updateRequired = Semver.IsBelow(AppServices.AppVersion, min);
        // With no stored token the login overlay is shown instead of a profile; plans load either
        // way.
        if (string.IsNullOrEmpty(_svc.Tokens.GetToken())) ShowLogin();
        else await RefreshProfileAsync();
        await LoadPlansAsync();
        _renewalTimer = new DispatcherTimer { Interval = RenewalCheckInterval };
        // Each tick starts a check without waiting for it, so a slow check does not delay the
        // timer.
        _renewalTimer.Tick += (_, _) => _ = CheckRenewalReminderAsync();
        _renewalTimer.Start();
        // One immediate check, so a due reminder does not wait ten minutes for the first tick.
        await CheckRenewalReminderAsync();
    }

    /// <summary>Reloads the signed-in user's profile: subscription, balance, trial. A refused token signs out.</summary>
    private async Task RefreshProfileAsync()
    {
        var token = _svc.Tokens.GetToken();
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            // Only AuthException is caught below. A 401 means the token was refused and the user
            // is signed out; other statuses are logged and the previous state stays.
            var me = await _svc.Auth.GetMeAsync(token);
            _user = me.User;
            _subscription = me.User.Subscription;
            _balance = me.User.BalanceTokens;
            _trialExpires = me.User.TrialGiftExpiresAt;
            // Prefers the formatted phone, then the email, then a fallback built from the user id.
            AccountLabel.Text = me.User.Phone is { } p ? PhoneFormatter.Format(p) : me.User.Email ?? $"Аккаунт {me.User.Id}";
            SignOutButton.IsVisible = true;
            // The card, banner and plans read the fields just assigned, so these calls must come
            // after the assignments.
            UpdateSubscriptionCard();
            UpdateOfferBanner();
            RenderPlans();
            // The relink prompt waits until neither the login nor a confirm overlay is open, so it
            // never stacks on another dialog. _relinkShown is set first so that later refreshes
            // skip it.
            if (WelcomeAttribution.ShouldRelink(me.AttributionLinked, _relinkShown) && !LoginOverlay.IsVisible && !ConfirmOverlay.IsVisible)
            {
                _relinkShown = true;
                ShowConfirm("Свяжи аккаунт с ботом", "В боте CalviNix приходят коды входа и напоминания о подписке.",
                    "Открыть бота", "Позже", () => _ = RelinkAsync());
            }
        }
        catch (AuthException ex) when (ex.StatusCode == 401)
        {
            SignOut();
        }
        catch (AuthException ex)
        {
            CrashLog.Write("Profile", ex);
        }
    }

    private async Task RelinkAsync()
    {
        var token = _svc.Tokens.GetToken();
        if (string.IsNullOrEmpty(token)) return;
        // Requests a Telegram bot link and passes the phone when it is known. A returned link
        // opens in the browser; otherwise the status says a phone sign-in is needed or shows the
        // error.
        var link = await _svc.Auth.LinkBotAsync(token, "telegram", _user?.Phone);
        if (link.Link is { } url) await OpenUrlAsync(url);
        else StatusLabel.Text = link.NeedsPhone ? "Чтобы связать бота, войдите по номеру телефона" : "Не удалось связать бота: " + link.Error;
    }

    /// <summary>Server catalog applied and cached; the cache stands in when the server is out of reach.</summary>
    private async Task LoadPlansAsync()
    {
        // A null or empty result falls through to the cached JSON from the last successful fetch.
        var plans = await _svc.Subscriptions.FetchPlansAsync(_svc.Tokens.GetToken());
        if (plans is { Count: > 0 })
        {
            SubscriptionCatalog.ApplyDynamic(plans);
            // Each non-empty server catalog is cached as JSON, so a later start without a server
            // can still show these plans.
            _svc.Settings.PricingPlansCacheJson = JsonSerializer.Serialize(plans);
        }
        else if (_svc.Settings.PricingPlansCacheJson is { Length: > 0 } cached)
        {
            // An unreadable cache is logged and ignored, and the catalog is left as it was.
            try { SubscriptionCatalog.ApplyDynamic(JsonSerializer.Deserialize<List<SubscriptionPlan>>(cached)); }
            catch (JsonException ex) { CrashLog.Write("PlansCache", ex); }
        }
        // Rendered on every path, so the page reflects whichever catalog is now in effect.
        RenderPlans();
    }

    private async Task OpenPremiumAsync()
    {
        // Order matters: the profile sets _subscription, which LoadPersonalOfferAsync checks to
        // decide whether to fetch an offer.
        await RefreshProfileAsync();
        await LoadPlansAsync();
        await LoadPersonalOfferAsync();
    }

    /// <summary>Shows the subscription, its usage and the auto-renew switch.</summary>
    private void UpdateSubscriptionCard()
    {
        // One timestamp shared by every IsActive call keeps the status, expiry text and button
        // consistent with each other.
        var now = DateTimeOffset.UtcNow;
        var sub = _subscription;
        SubscriptionCard.IsVisible = sub is not null;
        // With no subscription the card is hidden and nothing else is updated.
        if (sub is null) return;
        var plan = SubscriptionCatalog.ById(sub.Plan);
        SubscriptionPlanLabel.Text = "Подписка: " + (plan?.Title ?? sub.Plan);
        // An active subscription with AutoRenew off shows "активна, без продления"; an inactive
        // one shows "истекла" whatever AutoRenew is.
        SubscriptionStatusLabel.Text = sub.IsActive(now) ? (sub.AutoRenew ? "активна" : "активна, без продления") : "истекла";
        SubscriptionExpiryLabel.Text = sub.ExpiresAt is { } exp
            ? (sub.AutoRenew && sub.IsActive(now) ? "Продлится " : "Действует до ") + FormatLongDate(exp.LocalDateTime)
            : "";
        // Progress values are fractions, so P0 renders 0.42 as 42 percent. A null daily progress
        // means no daily limit, and the bar drops to 0.
        DailyUsageBar.Value = sub.DailyProgress ?? 0;
        // The reset text uses the server's reset time when one is given, otherwise the coming
        // midnight.
        DailyUsageLabel.Text = sub.DailyProgress is { } d
            ? $"Сегодня использовано {d:P0} — " + (sub.DailyResetAt is { } dr ? ResetLabelToDate(dr, now) : ResetLabelToMidnight(now))
            : "Дневного лимита нет";
        PeriodUsageBar.Value = sub.PeriodProgress ?? 0;
        PeriodUsageLabel.Text = sub.PeriodProgress is { } p
            ? $"За период использовано {p:P0}" + (sub.PeriodResetAt is { } pr ? " — " + ResetLabelToDate(pr, now) : "")
            : "";
        // Auto-renew can only be toggled while the subscription is active.
        AutoRenewButton.IsVisible = sub.IsActive(now);
        AutoRenewButton.Content = sub.AutoRenew ? "Отключить автопродление" : "Включить автопродление";
    }

    private async void OnApplyPromo(object? sender, RoutedEventArgs e)
    {
        if (TokenOrSignIn() is not { } token) return;
        // A blank box is still sent to the server; any result of 0 or less clears the stored code.
        var code = (PromoBox.Text ?? "").Trim();
        _promoPercent = await _svc.Subscriptions.CheckPromoAsync(token, code, "premium");
        _promoCode = _promoPercent > 0 ? code : null;
        ShowPremiumStatus(_promoPercent > 0 ? $"Промокод применён: −{_promoPercent}%" : "Промокод не подошёл");
        _svc.Analytics.Track("promo_checked", new() { ["valid"] = _promoPercent > 0, ["percent"] = _promoPercent });
        // Re-rendered so that plan prices reflect the new discount.
        RenderPlans();
    }

    /// <summary>The token, or null after asking the user to sign in first.</summary>
    private string? TokenOrSignIn()
    {
        var token = _svc.Tokens.GetToken();
        if (!string.IsNullOrEmpty(token)) return token;
        ShowPremiumStatus("Сначала войдите в аккаунт");
        ShowLogin();
        return null;
    }

    private void ShowPremiumStatus(string text)
    {
        PremiumStatus.Text = text;
        // An empty text hides the status line.
        PremiumStatus.IsVisible = text.Length > 0;
    }

    /// <summary>Creates the payment, opens it in the browser and waits for the plan to become active.</summary>
    private async void OnBuy(object? sender, RoutedEventArgs e)
    {
        if (TokenOrSignIn() is not { } token) return;
        var planId = _selectedPlanId;
        // The current plan is passed only while it is active, so an expired subscription counts as
        // none. A refusal shows its reason and no payment is created.
        var (ok, reason) = SubscriptionCatalog.Availability(planId, _subscription?.IsActive(DateTimeOffset.UtcNow) == true ? _subscription.Plan : null);
        if (!ok)
        {
            ShowPremiumStatus(reason!);
            return;
        }
        // The button stays disabled for the whole flow and is re-enabled in finally, so a second
        // click cannot start another payment while polling.
        BuyButton.IsEnabled = false;
        try
        {
            ShowPremiumStatus("Создаём подписку…");
            _svc.Analytics.Track("subscription_purchase_clicked", new() { ["plan"] = planId, ["promo_percent"] = _promoPercent });
            // Always requests auto-renew, and carries the promo code only if the last check
            // accepted it.
            var invoice = await _svc.Subscriptions.CreateAsync(token, planId, autoRenew: true, promoCode: _promoCode);
            ShowPremiumStatus("Ожидаем оплату… Завершите оплату в браузере.");
            await OpenUrlAsync(invoice.PaymentUrl);
            // Polls every 3 seconds for up to 5 minutes; null means the plan was not seen active
            // within that time.
            var active = await _svc.Subscriptions.PollActivationAsync(token, planId, TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(3));
            // The profile is reloaded whether or not activation was seen.
            await RefreshProfileAsync();
            ShowPremiumStatus(active is not null ? "Подписка активна — спасибо!" : "Оплата не подтвердилась. Если вы оплатили — обновите профиль позже.");
        }
        catch (Exception ex)
        {
            // Any exception, including a failure to create the invoice, is shown as a purchase
            // error.
            ShowPremiumStatus("Ошибка покупки: " + ex.Message);
        }
        finally
        {
            BuyButton.IsEnabled = true;
        }
    }

    /// <summary>Legal terms under the buy button, with the first-period price when a discount applies.</summary>
    private void UpdatePersonalOfferLegalNote()
    {
        // Falls back to the default plan when the selected id is not in the catalog.
        var plan = SubscriptionCatalog.ById(_selectedPlanId) ?? SubscriptionCatalog.Default;
        // The catalog derives the percent for this plan from the promo; when it is positive, the
        // note quotes the first-period price and the full renewal price.
        var pct = SubscriptionCatalog.EffectiveDiscountForPlan(_promoPercent, plan.Id);
        var first = pct > 0
            ? $"Стоимость подписки {SubscriptionCatalog.Rub(SubscriptionCatalog.DiscountedRub(plan.PriceRub, pct))} за первый период, далее продление за {SubscriptionCatalog.Rub(plan.PriceRub)}. "
            : "";
        LegalNote.Text = "Активируя подписку, вы соглашаетесь с лицензионным соглашением (" + Loc.T("legal.url.license") +
                         ") и политикой конфиденциальности (" + Loc.T("legal.url.privacy") + "). " + first +
                         "Подписка продлевается автоматически. Отменить можно в любой момент.";
    }

    // ---- Personal offer -------------------------------------------------------
    /// <summary>
    /// Activates the personal offer while the user has no active subscription (win-back for a lapsed
    /// one) and shows its banner as long as OfferWindowPolicy allows.
    /// </summary>
    private async Task LoadPersonalOfferAsync()
    {
        var token = _svc.Tokens.GetToken();
        var now = DateTimeOffset.UtcNow;
        // No offer is requested when signed out or while a subscription is active.
        if (string.IsNullOrEmpty(token) || _subscription?.IsActive(now) == true) return;
        // Fetching also activates the offer. A user who has a subscription that is no longer
        // active asks for the win-back variant.
        _offer = await _svc.Subscriptions.FetchPersonalOfferAsync(token, activate: true, winback: _subscription is not null);
        if (_offer is null) return;
        // Applied to the catalog so that rendered plan prices include the offer.
        SubscriptionCatalog.ApplyPersonalOffer(_offer.DiscountPercent);
        RenderPlans();
        UpdateOfferBanner();
        // The timer is created once and reused. Removing the handler before adding it keeps
        // exactly one handler, however often the premium page is opened.
        _offerTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _offerTimer.Tick -= OnOfferTick;
        _offerTimer.Tick += OnOfferTick;
        _offerTimer.Start();
    }

    private void OnOfferTick(object? sender, EventArgs e) => UpdateOfferBanner();

    private void UpdateOfferBanner()
    {
        var now = DateTimeOffset.UtcNow;
        var show = _offer is not null && OfferWindowPolicy.ShouldDisplay(_offer, _subscription!, now);
        OfferBanner.IsVisible = show;
        if (!show)
        {
            _offerTimer?.Stop();
            // When the banner may no longer show, the catalog discount is reset and the plans are
            // re-rendered, but only while a personal percent is still applied, so repeated calls
            // do not re-render needlessly.
            if (_offer is not null && SubscriptionCatalog.PersonalOfferPercent > 0)
            {
                SubscriptionCatalog.ResetPersonalOffer();
                RenderPlans();
            }
            return;
        }
        var left = TimeSpan.FromSeconds(OfferWindowPolicy.RemainingSeconds(_offer!, now));
        // Hours are not capped at 24: 93784 seconds left shows 26:03:04.
        OfferBannerText.Text = $"Персональная скидка −{_offer!.DiscountPercent}% — осталось {(int)left.TotalHours:D2}:{left.Minutes:D2}:{left.Seconds:D2}";
    }

    private void OnOpenOffer(object? sender, RoutedEventArgs e)
    {
        if (_offer is null) return;
        _svc.Analytics.Track("offer_window_opened", new() { ["discount"] = _offer.DiscountPercent });
        // The window gets the profile refresher and a getter rather than a value, so it reads the
        // subscription as it stands when asked.
        new OfferWindow(_svc, _offer, RefreshProfileAsync, () => _subscription).Show(this);
    }

    // ---- Auto-renew -----------------------------------------------------------
    /// <summary>The premium benefits the user keeps by staying; confirming goes on to the retention offer.</summary>
    private void ShowCancelBenefits(string plan)
    {
        // Confirming does not cancel yet; it hands over to ProceedToCancelOrOfferAsync, and
        // declining keeps the subscription.
        _svc.Analytics.Track("subscription_cancel_benefits_shown", new() { ["plan"] = plan });
        var lines = SubscriptionCatalog.Benefits.Select(b => "• " + Loc.T(b.TitleKey));
        ShowConfirm("С подпиской у тебя есть:", string.Join(Environment.NewLine, lines),
            "Всё равно отключить", "Оставить подписку",
            onOk: () => _ = ProceedToCancelOrOfferAsync());
    }

    private void ShowRetentionOffer(RetentionOffer offer)
    {
        _svc.Analytics.Track("retention_offer_shown", new() { ["plan"] = offer.Plan, ["discount"] = offer.DiscountPercent });
        // Both buttons act: accepting takes the discount, and declining still turns auto-renew off
        // through DoToggleAutoRenew(true). Ruble amounts are cast to int for display.
        ShowConfirm($"Останься со скидкой −{offer.DiscountPercent}%",
            $"Следующее продление за {SubscriptionCatalog.Rub((int)offer.OfferRub)} вместо {SubscriptionCatalog.Rub((int)offer.BaseRub)} — экономия {SubscriptionCatalog.Rub((int)offer.SavedRub)}.",
            "Забрать скидку", "Всё равно отключить",
            onOk: () => _ = AcceptRetentionAsync(),
            onCancel: () => _ = DoToggleAutoRenew(true));
    }

    private async Task AcceptRetentionAsync()
    {
        var token = _svc.Tokens.GetToken();
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            // A repeat acceptance comes back with AlreadyAccepted set, which is tracked.
            var r = await _svc.Subscriptions.AcceptRetentionOfferAsync(token);
            ShowPremiumStatus($"Скидка −{r.DiscountPercent}% применится к следующему продлению: {SubscriptionCatalog.Rub((int)r.NextChargeRub)}");
            _svc.Analytics.Track("retention_offer_accepted", new() { ["already"] = r.AlreadyAccepted });
        }
        catch (SubscriptionException ex)
        {
            ShowPremiumStatus("Не удалось применить скидку: " + ex.Message);
        }
        // The profile is reloaded whether or not the call succeeded.
        await RefreshProfileAsync();
    }

    /// <summary>Turns auto-renew off (<paramref name="cancel"/>) or back on, then reloads the profile.</summary>
    private async Task DoToggleAutoRenew(bool cancel)
    {
        var token = _svc.Tokens.GetToken();
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            // cancel true calls CancelAsync; false calls ResumeAsync.
            if (cancel) await _svc.Subscriptions.CancelAsync(token);
            else await _svc.Subscriptions.ResumeAsync(token);
            _svc.Analytics.Track(cancel ? "subscription_auto_renew_off" : "subscription_auto_renew_on", new() { ["plan"] = _subscription?.Plan });
            ShowPremiumStatus(cancel ? "Автопродление отключено" : "Автопродление включено");
        }
        catch (SubscriptionException ex)
        {
            ShowPremiumStatus("Не удалось изменить автопродление: " + ex.Message);
        }
        await RefreshProfileAsync();
    }

    // ---- Renewal reminder -------------------------------------------------------
    /// <summary>Shows the renewal reminder once per renewal, when RenewalReminderPolicy says so.</summary>
    private async Task CheckRenewalReminderAsync()
    {
        var token = _svc.Tokens.GetToken();
        var sub = _subscription;
        if (string.IsNullOrEmpty(token) || sub is null) return;
        double idle;
        // Seconds since the last user input. Where the native library is missing, idle counts as
        // 0.
        try { idle = SystemIdle.SecondsSinceLastInput(); }
        catch (DllNotFoundException) { idle = 0; }
        // A missing or unparsable stored value means no renewal has been reminded yet.
        long? shownFor = long.TryParse(_svc.KeyValueStore.Get(RenewalShownKey), out var v) ? v : null;
        var now = DateTimeOffset.UtcNow;
        var d = RenewalReminderPolicy.Decide(now, sub.RenewalAt, sub.AutoRenew, sub.IsActive(now), idle, shownFor);
        if (!d.ShouldShow) return;
        // Stored before the server report, so a failing report does not cause the same reminder to
        // show again.
        _svc.KeyValueStore.Set(RenewalShownKey, d.RenewalUnix.ToString());
        var text = RenewalReminderPolicy.BuildText(d.DaysLeft);
        StatusLabel.Text = text;
        // The HUD is null when it could not be created; then only the status label carries the
        // text.
        _hud?.ShowMessage("Напоминание о продлении", text, TimeSpan.FromSeconds(10), "🔔");
        // Idle seconds are truncated to int for the report.
        await _svc.Subscriptions.ReportRenewalReminderShownAsync(token, d.RenewalUnix, d.DaysLeft, (int)idle, d.Forced);
    }

    private async Task OpenUrlAsync(string url)
    {
        // Launch failures, including a malformed URL rejected by new Uri, are logged rather than
        // thrown.
        try { await Launcher.LaunchUriAsync(new Uri(url)); }
        catch (Exception ex) { CrashLog.Write("OpenUrl", ex); }
    }
}
