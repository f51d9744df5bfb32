/*
 * Decides whether a first-run welcome page should open, records in a key-value store that it was
 * opened, and builds its URL from an escaped install id.
 */
using System;

namespace CalviNix.Core;

public sealed class WelcomeAttribution
{
    public const string UrlBase = "https://welcome-site.example/welcome.html";
    private const string FlagKey = "welcome_opened_v1";
    private readonly IKeyValueStore _store;

    public WelcomeAttribution(IKeyValueStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Only a stored "1" stops the page opening; any other value opens it again.
    /// </summary>
    public bool ShouldOpen() => _store.Get(FlagKey) != "1";
    public void MarkOpened() => _store.Set(FlagKey, "1");

    public static string MakeUrl(string installId) =>
        UrlBase + "?install_id=" + Uri.EscapeDataString(installId) + "&first_run=1";

    /// <summary>
    /// A null link state never triggers relinking; only a definite false does, and only once per
    /// session.
    /// </summary>
    public static bool ShouldRelink(bool? linked, bool alreadyShownThisSession) =>
        linked == false && !alreadyShownThisSession;
}
