/*
 * Headless tests of the sign-in overlay against the shared stub server. They cover the phone code
 * flow, the bot activation flow used when SMS delivery is switched off, the email code flow, a VK
 * callback handed to the running window through SingleInstance.OnUrl, and the intro offer shown at
 * registration. The helpers open a window with no stored token and type a fresh phone number.
 * Tests that flip a stub server switch restore it in finally, because every class in the
 * collection shares the same server.
 */
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CalviNix.Core.Tests;
using static CalviNix.App.Tests.AppTestKit;

namespace CalviNix.App.Tests;

[Collection("stub")]
public class SignInTests
{
    private readonly StubServerFixture _stub;

    public SignInTests(StubServerFixture stub) => _stub = stub;

    /// <summary>
    /// Services built without a token give a window that starts signed out, with the login overlay
    /// shown.
    /// </summary>
    private async Task<(MainWindow W, AppServices Svc)> OpenSignedOutAsync()
    {
        var svc = Services(_stub.Url);
        return (await OpenAsync(svc), svc);
    }

    private async Task<string> SendPhoneAsync(MainWindow w)
    {
        var phone = _stub.NewPhone();
        // The box gets the number without its first two characters. The assert below expects it to
        // display PhoneFormatter.Format of the full number, so the box's formatting must restore
        // them.
        Get<TextBox>(w, "LoginPhoneBox").Text = phone[2..];
        // RunJobs drains the dispatcher queue so the text-change reformatting has run before the
        // box is read back.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(CalviNix.Core.PhoneFormatter.Format(phone), Get<TextBox>(w, "LoginPhoneBox").Text);
        Click(w, "LoginSendButton");
        return phone;
    }

    [AvaloniaFact]
    public async Task PhoneCodeSignsInAndAWrongCodeKeepsTheScreen()
    {
        var (w, svc) = await OpenSignedOutAsync();
        var phone = await SendPhoneAsync(w);
        await Until(() => Get<StackPanel>(w, "LoginCodePanel").IsVisible);

        // A code with a letter in it can never match the one the stub issued.
        Get<TextBox>(w, "LoginCodeBox").Text = "000000x";
        Click(w, "LoginVerifyButton");
        await Until(() => Get<TextBlock>(w, "LoginStatus").IsVisible);
        Assert.Contains("Неверный код", Get<TextBlock>(w, "LoginStatus").Text);
        Assert.True(Get<Grid>(w, "LoginOverlay").IsVisible);

        // LastCodeAsync asks the stub for the code it issued to this phone.
        Get<TextBox>(w, "LoginCodeBox").Text = await _stub.LastCodeAsync(phone);
        Click(w, "LoginVerifyButton");
        await Until(() => !Get<Grid>(w, "LoginOverlay").IsVisible);
        Assert.NotNull(svc.Tokens.GetToken());
        Assert.Equal(CalviNix.Core.PhoneFormatter.Format(phone), Get<TextBlock>(w, "AccountLabel").Text);
        // A successful sign-in also marks onboarding as done.
        Assert.True(svc.Settings.IsOnboarded);

        // The account that leaves takes its promo code, status, personal offer and used code with it.
        Click(w, "NavPremium");
        // The personal offer banner only appears for a signed-in account.
        await Until(() => Get<Border>(w, "OfferBanner").IsVisible);
        Get<TextBox>(w, "PromoBox").Text = "START20";
        Click(ButtonWithText(w, "Применить"));
        await Until(() => Get<TextBlock>(w, "PremiumStatus").Text == "Промокод применён: −20%");
        Click(w, "SignOutButton");
        Assert.Null(svc.Tokens.GetToken());
        Assert.True(Get<Grid>(w, "LoginOverlay").IsVisible);
        // Sign-out must reset the promo box, the status text and the offer banner, and put the
        // monthly price back to its list price of 790 ₽.
        Assert.Equal("", Get<TextBox>(w, "PromoBox").Text);
        Assert.False(Get<TextBlock>(w, "PremiumStatus").IsVisible);
        Assert.False(Get<Border>(w, "OfferBanner").IsVisible);
        Assert.Equal("790 ₽", Plans(w).Single(p => p.Id == "premium_monthly").Price);
        await SendPhoneAsync(w);
        await Until(() => Get<StackPanel>(w, "LoginCodePanel").IsVisible);
        // A second login for the same window must not keep the code typed for the previous
        // account.
        Assert.Equal("", Get<TextBox>(w, "LoginCodeBox").Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task BotActivationShowsTheQrChannelsThenTheCode()
    {
        // With SMS delivery switched off, the server answers a code request with bot activation
        // instead of sending a code.
        await _stub.PostAsync("/stub/sms-down?down=true");
        try
        {
            var (w, _) = await OpenSignedOutAsync();
            var phone = await SendPhoneAsync(w);
            await Until(() => Get<StackPanel>(w, "LoginBotPanel").IsVisible);
            // Two QR channels are shown, one for each activation link, and the call button appears
            // because the server offers the call method.
            Assert.Equal(2, Get<StackPanel>(w, "LoginChannels").Children.Count);
            Assert.True(Get<Button>(w, "LoginCallButton").IsVisible);
            // The stub acts as if the user started the bot, after which the code is delivered in
            // the bot chat.
            await _stub.PostAsync($"/stub/bot-start?phone={Uri.EscapeDataString(phone)}");
            await Until(() => Get<StackPanel>(w, "LoginCodePanel").IsVisible);
            Assert.Equal("Код пришёл в чат бота", Get<TextBlock>(w, "LoginCodeHint").Text);
            w.Close();
        }
        finally
        {
            await _stub.PostAsync("/stub/sms-down?down=false");
        }
    }

    [AvaloniaFact]
    public async Task EmailCodeSignsIn()
    {
        var (w, svc) = await OpenSignedOutAsync();
        Click(w, "LoginEmailTab");
        var email = $"a{Guid.NewGuid():N}@example.org";
        Get<TextBox>(w, "LoginEmailBox").Text = email;
        Click(w, "LoginSendButton");
        await Until(() => Get<StackPanel>(w, "LoginCodePanel").IsVisible);
        Get<TextBox>(w, "LoginCodeBox").Text = await _stub.LastCodeAsync(email);
        Click(w, "LoginVerifyButton");
        await Until(() => svc.Tokens.GetToken() is not null && !Get<Grid>(w, "LoginOverlay").IsVisible);
        Assert.Equal(email, Get<TextBlock>(w, "AccountLabel").Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task VkCallbackHandedToTheRunningWindowSignsIn()
    {
        var (w, svc) = await OpenSignedOutAsync();
        using var noRedirect = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var callback = (await noRedirect.GetAsync(CalviNix.Core.VkOAuth.StartUrl(svc.Tokens.GetOrCreateDeviceId(), _stub.Url))).Headers.Location!.ToString();
        // The callback goes straight to the handler a second app instance would forward it to.
        SingleInstance.OnUrl!(callback);
        await Until(() => svc.Tokens.GetToken() is not null && !Get<Grid>(w, "LoginOverlay").IsVisible);
        Assert.StartsWith("Аккаунт ", Get<TextBlock>(w, "AccountLabel").Text);

        // An error callback keeps the overlay and shows error_description in the failure text.
        SingleInstance.OnUrl!("calvinix://oauth/vk?error=access_denied&error_description=Отменено");
        await Until(() => Get<TextBlock>(w, "LoginStatus").IsVisible);
        Assert.Equal("Вход через VK не удался: Отменено", Get<TextBlock>(w, "LoginStatus").Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task RegistrationWithTheIntroOfferEnabledOffersIt()
    {
        // The intro flag makes registration show the 1 ₽ trial in place of the regular onboarding
        // buy button.
        await _stub.PostAsync("/stub/onboarding-offer", body: new { enabled = true, intro_enabled = true });
        try
        {
            var (w, _) = await OpenSignedOutAsync();
            var phone = await SendPhoneAsync(w);
            await Until(() => Get<StackPanel>(w, "LoginCodePanel").IsVisible);
            Get<TextBox>(w, "LoginCodeBox").Text = await _stub.LastCodeAsync(phone);
            Click(w, "LoginVerifyButton");
            await Until(() => Get<StackPanel>(w, "OnboardingPanel").IsVisible);
            Assert.Equal("Попробовать за 1 ₽", Get<Button>(w, "OnboardingBuyButton").Content);
            Assert.StartsWith("Попробуй Премиум: 3 дн. за 1 ₽", Get<TextBlock>(w, "OnboardingText").Text);
            w.Close();
        }
        finally
        {
            await _stub.PostAsync("/stub/onboarding-offer", body: new { enabled = false, intro_enabled = false });
        }
    }
}
