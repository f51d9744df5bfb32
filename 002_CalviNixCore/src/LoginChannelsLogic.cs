namespace CalviNix.Core;

/// <summary>
/// Login-screen channel detection: QR options, SMS-vs-call decision, and display
/// formatting. Pure functions without any UI.
/// </summary>
public static class LoginChannelsLogic
{
    /// <summary>
    /// True when SMS was actually sent. Prefers the explicit bool; falls back to
    /// status "code_sent" when it is missing.
    /// </summary>
    public static bool IsCodeSent(RequestCodeResult r) =>
        r.CodeSent ?? r.Status == "code_sent";

    /// <summary>
    /// Messengers to show the "Войти через ..." buttons for, from the structured
    /// activation_links (keys mapped to names). Falls back to the legacy single
    /// bot_link (Telegram) only when no messenger link was found and no code was sent.
    /// </summary>
    public static IReadOnlyList<ChannelLink> QrChannels(RequestCodeResult r)
    {
        var list = new List<ChannelLink>();
        var links = r.ActivationLinks;
        if (links is not null)
        {
            // Telegram is added before Max, so the button order is fixed regardless of the link
            // data.
            if (!string.IsNullOrEmpty(links.Telegram)) list.Add(new ChannelLink("Telegram", links.Telegram!));
            if (!string.IsNullOrEmpty(links.Max)) list.Add(new ChannelLink("Max", links.Max!));
        }
        // The bot_link fallback also requires that no code was sent, so a sent SMS hides the
        // legacy Telegram button. A present Telegram or Max link always wins over it.
        if (list.Count == 0 && !IsCodeSent(r) && !string.IsNullOrEmpty(r.BotLink))
            list.Add(new ChannelLink("Telegram", r.BotLink!));
        return list;
    }

    /// <summary>
    /// True when the voice-call method is offered: the auth methods list "call"
    /// and a number to call is present.
    /// </summary>
    public static bool OffersCall(IReadOnlyList<string>? authMethods, string? verifyNumber) =>
        authMethods is not null && !string.IsNullOrEmpty(verifyNumber)
        && authMethods.Contains("call");

    /// <summary>
    /// CallVerifyNumber must be non-empty as well as "call" being listed, otherwise the call option
    /// stays hidden.
    /// </summary>
    public static bool OffersCall(RequestCodeResult r) => OffersCall(r.AuthMethods, r.CallVerifyNumber);

    /// <summary>
    /// 7YYYYYYYYYY → +7 YYY YYY-YY-YY. Unknown shapes pass through unchanged.
    /// </summary>
    public static string DisplayCallNumber(string e164)
    {
        // Digits only, so "+7 (912) 345-67-89" and "79123456789" both give the same 11 digits. A
        // leading 8 is not rewritten and passes through as typed.
        var d = new string((e164 ?? "").Where(char.IsDigit).ToArray());
        return d.Length == 11 && d[0] == '7'
            ? $"+7 {d.Substring(1, 3)} {d.Substring(4, 3)}-{d.Substring(7, 2)}-{d.Substring(9, 2)}"
            : e164 ?? "";
    }
}
