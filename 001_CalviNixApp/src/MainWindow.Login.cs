/*
 * Runs sign-in from the first screen to the welcome offer. A phone number or e-mail is sent to
 * AuthClient for a code, and the reply moves the screen between the entry, bot-activation and code
 * steps. Background polls for bot activation, the e-mail link and the call check share one
 * cancellation source, which StartLoginPoll replaces and StopLoginPoll cancels. Codes, polls and
 * VK or Yandex deep links each end in CompleteSignInAsync, which saves the token, refreshes
 * profile and plans, and shows the paid intro or the trial gift before FinishOnboarding hides the
 * screen.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using CalviNix.Core;
using QRCoder;

namespace CalviNix.App;

/// <summary>The sign-in screen (phone, e-mail, VK, Yandex deep links) and the new user's welcome offer.</summary>
public partial class MainWindow
{
    /// <summary>
    /// With the 10-minute limit in StartLoginPoll, a poll makes at most about 300 rounds (600 s / 2
    /// s), fewer once request time is counted.
    /// </summary>
    private static readonly TimeSpan LoginPollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Decides which verify call OnLoginVerify makes and which input box is shown.
    /// </summary>
    private LoginMode _loginMode = LoginMode.Phone;
    /// <summary>
    /// Phone stands for the entry step; BotActivation and Code are the other panels.
    /// </summary>
    private LoginPhase _loginPhase = LoginPhase.Phone;
    /// <summary>
    /// What the onboarding panel offers after sign-in: nothing, the paid intro or the trial gift.
    /// </summary>
    private OnbGrant _onbGrant;
    /// <summary>
    /// The E.164 phone number or the trimmed e-mail the code went to; verifying and the call option
    /// use it.
    /// </summary>
    private string _loginTarget = "";
    /// <summary>
    /// New-user flag from the last phone code request; null before any such request.
    /// </summary>
    private bool? _loginIsNew;
    /// <summary>
    /// Cancellation source of the running poll; at most one poll runs at a time.
    /// </summary>
    private CancellationTokenSource? _loginPoll;
    /// <summary>
    /// Set once the formatting handler is attached, so reopening the screen does not attach it
    /// twice.
    /// </summary>
    private bool _formattingPhone;
    /// <summary>
    /// Fetched only for a registration; the buy button takes its plan.
    /// </summary>
    private OnboardingOfferConfig? _introOffer;

    /// <summary>Opens the sign-in screen at its first step.</summary>
    private void ShowLogin()
    {
        // Already open: the current step and the typed text stay as they are.
        if (LoginOverlay.IsVisible) return;
        SetLoginPhase(LoginPhase.Phone);
        LoginForm.IsVisible = true;
        OnboardingPanel.IsVisible = false;
        LoginTitle.Text = "Вход в CalviNix";
        LoginStatus.IsVisible = false;
        LoginOverlay.IsVisible = true;
        if (!_formattingPhone)
        {
            // The number is shown formatted as it is typed.
            _formattingPhone = true;
            LoginPhoneBox.TextChanged += (_, _) =>
            {
                var formatted = PhoneFormatter.Format(LoginPhoneBox.Text ?? "");
                // Returning on unchanged text stops the handler's own Text assignment from
                // looping; the caret moves to the end after each reformat.
                if (formatted == (LoginPhoneBox.Text ?? "")) return;
                LoginPhoneBox.Text = formatted;
                LoginPhoneBox.CaretIndex = formatted.Length;
            };
        }
        _svc.Analytics.Track("login_shown", new());
    }

    private void HideLogin()
    {
        StopLoginPoll();
        LoginOverlay.IsVisible = false;
    }

    private void OnLoginLater(object? sender, RoutedEventArgs e) => HideLogin();

    private void OnLoginModePhone(object? sender, RoutedEventArgs e) => SetLoginMode(LoginMode.Phone);

    private void OnLoginModeEmail(object? sender, RoutedEventArgs e) => SetLoginMode(LoginMode.Email);

    private void SetLoginMode(LoginMode mode)
    {
        // Switching tabs also returns to the entry step, which cancels any running poll.
        _loginMode = mode;
        LoginPhoneTab.IsChecked = mode == LoginMode.Phone;
        LoginEmailTab.IsChecked = mode == LoginMode.Email;
        LoginPhoneBox.IsVisible = mode == LoginMode.Phone;
        LoginEmailBox.IsVisible = mode == LoginMode.Email;
        SetLoginPhase(LoginPhase.Phone);
    }

    private void SetLoginPhase(LoginPhase phase)
    {
        _loginPhase = phase;
        // Going back to the entry step cancels any poll and resets the call option and the code
        // box.
        if (phase == LoginPhase.Phone) StopLoginPoll();
        LoginEntryPanel.IsVisible = phase == LoginPhase.Phone;
        LoginBotPanel.IsVisible = phase == LoginPhase.BotActivation;
        LoginCodePanel.IsVisible = phase == LoginPhase.Code;
        if (phase == LoginPhase.Phone)
        {
            LoginCallButton.IsVisible = false;
            LoginCallHint.IsVisible = false;
            LoginCodeBox.Text = "";
        }
    }

    private void ShowLoginError(string text)
    {
        LoginStatus.Text = text;
        // An empty text hides the line, which is how ShowLoginError("") clears an error.
        LoginStatus.IsVisible = text.Length > 0;
    }

    /// <summary>Phone: asks for the code (or the bot activation); e-mail: sends the code and polls the magic link.</summary>
    private async void OnLoginSend(object? sender, RoutedEventArgs e)
    {
        ShowLoginError("");
        var device = _svc.Tokens.GetOrCreateDeviceId();
        // Disabled for the request and re-enabled in finally, so early returns and errors restore
        // it too.
        LoginSendButton.IsEnabled = false;
        try
        {
            if (_loginMode == LoginMode.Email)
            {
                var email = (LoginEmailBox.Text ?? "").Trim();
                // The only local check is for an '@'.
                if (!email.Contains('@'))
                {
                    ShowLoginError("Введите e-mail");
                    return;
                }
                var r = await _svc.Auth.RequestCodeEmailAsync(email, device);
                _loginTarget = email;
                LoginCodeHint.Text = $"Код отправлен на {email}. Можно и просто нажать ссылку в письме.";
                SetLoginPhase(LoginPhase.Code);
                // The magic-link poll starts only when the reply has a poll token; otherwise only
                // the typed code can finish.
                if (r.PollToken is { } poll) StartLoginPoll(ct => PollEmailMagicAsync(poll, ct));
                return;
            }

            // An empty result means the number is incomplete, and the request is not sent.
            var phone = PhoneFormatter.E164(LoginPhoneBox.Text ?? "");
            if (phone.Length == 0)
            {
                ShowLoginError("Введите номер телефона полностью");
                return;
            }
            var res = await _svc.Auth.RequestCodeAsync(phone, device);
            _loginTarget = phone;
            _loginIsNew = res.IsNewUser;
            // LoginChannelsLogic reads from this reply both whether to offer a call and whether a
            // code was sent.
            LoginCallButton.IsVisible = LoginChannelsLogic.OffersCall(res);
            if (LoginChannelsLogic.IsCodeSent(res))
            {
                LoginCodeHint.Text = $"Код отправлен на {PhoneFormatter.Format(phone)}";
                SetLoginPhase(LoginPhase.Code);
            }
            else
            {
                // No code was sent: the user opens a messenger bot from the links or QR codes,
                // while the poll waits for auto-login or a code in the bot chat.
                ShowChannels(LoginChannelsLogic.QrChannels(res));
                SetLoginPhase(LoginPhase.BotActivation);
                StartLoginPoll(ct => PollActivationAsync(phone, ct));
            }
        }
        catch (AuthException ex)
        {
            ShowLoginError(ex.Message);
        }
        finally
        {
            LoginSendButton.IsEnabled = true;
        }
    }

    /// <summary>A button and a QR code for each messenger bot.</summary>
    private void ShowChannels(System.Collections.Generic.IReadOnlyList<ChannelLink> channels)
    {
        LoginChannels.Children.Clear();
        foreach (var ch in channels)
        {
            var open = new Button { Content = "Войти через " + ch.Label, HorizontalAlignment = HorizontalAlignment.Stretch };
            open.Classes.Add("tg");
            open.Click += (_, _) => _ = OpenUrlAsync(ch.Link);
            // Each QR code holds the same link its button opens, at error correction level M with
            // 5 pixels per module, shown at 150×150.
            var png = new PngByteQRCode(new QRCodeGenerator().CreateQrCode(ch.Link, QRCodeGenerator.ECCLevel.M)).GetGraphic(5);
            var qr = new Image { Source = new Bitmap(new MemoryStream(png)), Width = 150, Height = 150 };
            LoginChannels.Children.Add(new StackPanel { Spacing = 8, Children = { qr, open } });
        }
    }

    private async Task PollActivationAsync(string phone, CancellationToken ct)
    {
        // Each round asks once, then waits; cancellation ends the loop or throws from the request
        // or the delay, and StartLoginPoll absorbs that.
        while (!ct.IsCancellationRequested)
        {
            var a = await _svc.Auth.CheckActivationAsync(phone, ct);
            // Auto-login needs both the flag and a token; a ready code only moves to the code
            // step.
            if (a.AutoLogin == true && a.AccessToken is { } token)
            {
                await CompleteSignInAsync(token, _loginIsNew);
                return;
            }
            if (a.CodeReady)
            {
                LoginCodeHint.Text = "Код пришёл в чат бота";
                SetLoginPhase(LoginPhase.Code);
                return;
            }
            await Task.Delay(LoginPollInterval, ct);
        }
    }

    private async Task PollEmailMagicAsync(string pollToken, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var m = await _svc.Auth.CheckEmailMagicAsync(pollToken, ct);
            // The poll ends only on a verified link with a token; the new-user flag comes from
            // this reply.
            if (m.Verified && m.AccessToken is { } token)
            {
                await CompleteSignInAsync(token, m.IsNew);
                return;
            }
            await Task.Delay(LoginPollInterval, ct);
        }
    }

    private async void OnLoginCall(object? sender, RoutedEventArgs e)
    {
        ShowLoginError("");
        try
        {
            // The call is requested for the number the last code request used.
            var r = await _svc.Auth.RequestCallAsync(_loginTarget, _svc.Tokens.GetOrCreateDeviceId());
            // A refusal or a missing number to call shows the error and leaves the code path open.
            if (!r.Ok || r.VerifyNumber is null)
            {
                ShowLoginError("Вход звонком недоступен: " + (r.Error ?? "попробуйте код"));
                return;
            }
            LoginCallHint.Text = $"Позвоните на {LoginChannelsLogic.DisplayCallNumber(r.VerifyNumber)} с номера {PhoneFormatter.Format(_loginTarget)} — звонок бесплатный, сбросим сами.";
            LoginCallHint.IsVisible = true;
            // Copied so the poll keeps checking this number even if the target changes later.
            var phone = _loginTarget;
            // This call poll replaces any activation or e-mail poll still running.
            StartLoginPoll(async ct =>
            {
                while (!ct.IsCancellationRequested)
                {
                    var c = await _svc.Auth.CheckCallAsync(phone, ct);
                    if (c.Verified && c.AccessToken is { } token)
                    {
                        await CompleteSignInAsync(token, _loginIsNew);
                        return;
                    }
                    await Task.Delay(LoginPollInterval, ct);
                }
            });
        }
        catch (AuthException ex)
        {
            ShowLoginError(ex.Message);
        }
    }

    private async void OnLoginVerify(object? sender, RoutedEventArgs e)
    {
        ShowLoginError("");
        var code = (LoginCodeBox.Text ?? "").Trim();
        LoginVerifyButton.IsEnabled = false;
        try
        {
            // An AuthException from either call is shown, and the code step stays in place.
            var r = _loginMode == LoginMode.Email
                ? await _svc.Auth.VerifyEmailCodeAsync(_loginTarget, code)
                : await _svc.Auth.VerifyAsync(_loginTarget, code);
            await CompleteSignInAsync(r.AccessToken, _loginIsNew);
        }
        catch (AuthException ex)
        {
            ShowLoginError(ex.Message);
        }
        finally
        {
            LoginVerifyButton.IsEnabled = true;
        }
    }

    private void OnLoginVk(object? sender, RoutedEventArgs e) =>
        _ = OpenUrlAsync(VkOAuth.StartUrl(_svc.Tokens.GetOrCreateDeviceId(), _svc.MainBaseUrl));

    /// <summary>calvinix:// links: the VK ID callback and the Yandex ID code.</summary>
    private async Task HandleDeepLinkAsync(string url)
    {
        try
        {
            if (VkOAuth.IsCallback(url))
            {
                var (token, _, isNew, error) = VkOAuth.ParseCallback(url);
                // With no token, the sign-in screen reopens showing the error the callback
                // carried.
                if (token is null)
                {
                    ShowLogin();
                    ShowLoginError("Вход через VK не удался: " + error);
                    return;
                }
                await CompleteSignInAsync(token, isNew);
            }
            else if (url.StartsWith("calvinix://oauth/yandex", StringComparison.OrdinalIgnoreCase)
                     && new Uri(url).Query.TrimStart('?').Split('&') is var pairs
                     && Array.Find(pairs, p => p.StartsWith("code=", StringComparison.Ordinal)) is { } pair)
            {
                // pair[5..] drops the five characters of "code=" and unescapes the rest; for
                // example, code=ab%2Fc gives ab/c. A link with no code pair does nothing.
                var r = await _svc.Auth.ExchangeYandexAsync(Uri.UnescapeDataString(pair[5..]), _svc.Tokens.GetOrCreateDeviceId());
                await CompleteSignInAsync(r.AccessToken, r.IsNew);
            }
        }
        catch (AuthException ex)
        {
            // The screen is reopened first, because a deep link can arrive while it is hidden.
            ShowLogin();
            ShowLoginError(ex.Message);
        }
    }

    private void StartLoginPoll(Func<CancellationToken, Task> poll)
    {
        // The earlier poll is cancelled first, so only one runs.
        StopLoginPoll();
        // Every poll gives up after 10 minutes; the timeout cancels the token just as
        // StopLoginPoll does.
        var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        _loginPoll = cts;
        // Not awaited; Run absorbs cancellation and shows auth errors itself.
        _ = Run();

        async Task Run()
        {
            try { await poll(cts.Token); }
            catch (OperationCanceledException) { }
            catch (AuthException ex) { ShowLoginError(ex.Message); }
        }
    }

    private void StopLoginPoll()
    {
        // Only cancels; the poll ends at its next check, request or delay.
        _loginPoll?.Cancel();
        _loginPoll = null;
    }

    /// <summary>
    /// Saves the token, loads the profile and, for a new account, offers the intro plan or greets
    /// the trial gift before the screen gives way.
    /// </summary>
    private async Task CompleteSignInAsync(string token, bool? isNew)
    {
        // Any poll still running is stopped before the token is saved.
        StopLoginPoll();
        _svc.Tokens.SaveToken(token);
        _svc.Analytics.Track("login_success", new() { ["mode"] = _loginMode.ToString().ToLowerInvariant(), ["is_new"] = isNew });
        // Profile and plans are loaded before the onboarding choice below.
        await RefreshProfileAsync();
        await LoadPlansAsync();

        _onbGrant = OnbGrant.None;
        // Only a registration fetches the onboarding config, and the paid intro needs both Enabled
        // and IntroEnabled.
        var registration = IntroGatePolicy.IsRegistration(isNew);
        if (registration)
        {
            _introOffer = await _svc.Auth.GetOnboardingOfferAsync();
            if (IntroGatePolicy.ShouldShowIntroOffer(registration, _introOffer is { Enabled: true, IntroEnabled: true }))
                _onbGrant = OnbGrant.PaidIntro;
        }
        // Without a paid intro, a trial that has not yet ended gets the gift screen instead.
        if (_onbGrant == OnbGrant.None && _trialExpires is { } trial && trial > DateTimeOffset.UtcNow)
            _onbGrant = OnbGrant.TrialGift;

        // With nothing to offer, sign-in ends at once.
        if (_onbGrant == OnbGrant.None)
        {
            FinishOnboarding();
            return;
        }
        // The same overlay now shows the onboarding panel in place of the form.
        LoginOverlay.IsVisible = true;
        LoginForm.IsVisible = false;
        OnboardingPanel.IsVisible = true;
        LoginStatus.IsVisible = false;
        if (_onbGrant == OnbGrant.PaidIntro)
        {
            LoginTitle.Text = "Добро пожаловать!";
            // Built from the offer's intro days, intro price and monthly renewal price, each price
            // formatted by SubscriptionCatalog.Rub.
            OnboardingText.Text = $"Попробуй Премиум: {_introOffer!.IntroDays} дн. за {SubscriptionCatalog.Rub(_introOffer.IntroPriceRub)}, " +
                                  $"далее {SubscriptionCatalog.Rub(_introOffer.RenewalRub)} в месяц. Отменить можно в любой момент.";
            OnboardingBuyButton.Content = $"Попробовать за {SubscriptionCatalog.Rub(_introOffer.IntroPriceRub)}";
            OnboardingBuyButton.IsVisible = true;
        }
        else
        {
            LoginTitle.Text = "Подарок для тебя";
            // The trial end is shown in local time.
            OnboardingText.Text = $"Пробный период уже включён — диктуй без ограничений до {FormatLongDate(_trialExpires!.Value.LocalDateTime)}.";
            OnboardingBuyButton.IsVisible = false;
        }
        _svc.Analytics.Track("onboarding_offer_shown", new() { ["grant"] = _onbGrant.ToString() });
    }

    /// <summary>Buys the intro plan the onboarding config names.</summary>
    private async void OnOnboardingBuy(object? sender, RoutedEventArgs e)
    {
        var token = _svc.Tokens.GetToken();
        // Without a token or an offer there is nothing to buy, and the click does nothing.
        if (string.IsNullOrEmpty(token) || _introOffer is null) return;
        OnboardingBuyButton.IsEnabled = false;
        try
        {
            // Creates an auto-renewing intro invoice, opens its payment page, then checks every 3
            // seconds for up to 5 minutes that the plan is active.
            var invoice = await _svc.Subscriptions.CreateAsync(token, _introOffer.IntroPlan, autoRenew: true, intro: true);
            ShowLoginError("Ожидаем оплату… Завершите оплату в браузере.");
            await OpenUrlAsync(invoice.PaymentUrl);
            var active = await _svc.Subscriptions.PollActivationAsync(token, _introOffer.IntroPlan, TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(3));
            await RefreshProfileAsync();
            // Only a confirmed activation finishes onboarding; otherwise the panel stays, and Done
            // still lets the user go on.
            if (active is not null) FinishOnboarding();
            else ShowLoginError("Оплата не подтвердилась. Можно продолжить и оформить позже на странице «Премиум».");
        }
        catch (Exception ex)
        {
            // Any failure is shown on the status line, and finally re-enables the button either
            // way.
            ShowLoginError("Ошибка покупки: " + ex.Message);
        }
        finally
        {
            OnboardingBuyButton.IsEnabled = true;
        }
    }

    private void OnOnboardingDone(object? sender, RoutedEventArgs e) => FinishOnboarding();

    private void FinishOnboarding()
    {
        // The flag is saved before the screen hides, and HideLogin also stops any poll.
        _svc.Settings.IsOnboarded = true;
        HideLogin();
        StatusLabel.Text = "Готово! Нажми кнопку и говори";
    }

    private void OnSignOut(object? sender, RoutedEventArgs e) => SignOut();

    private void SignOut()
    {
        // The token is cleared first, then the account, promo, offer and plan state is reset, so
        // nothing from the old account stays on screen when the sign-in screen opens.
        _svc.Tokens.ClearToken();
        _user = null;
        _subscription = null;
        _balance = null;
        _trialExpires = null;
        _promoPercent = 0;
        _promoCode = null;
        PromoBox.Text = "";
        ShowPremiumStatus("");
        _offer = null;
        SubscriptionCatalog.ResetPersonalOffer();
        UpdateOfferBanner();
        RenderPlans();
        AccountLabel.Text = "";
        SignOutButton.IsVisible = false;
        UpdateSubscriptionCard();
        ShowLogin();
    }
}
