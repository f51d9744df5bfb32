namespace CalviNix.Core;

/// <summary>
/// Decides whether the intro offer is shown after sign-in.
/// </summary>
public static class IntroGatePolicy
{
    /// <summary>True only when the sign-in reported a newly created account.</summary>
    public static bool IsRegistration(bool? isNewUser) => isNewUser == true;

    /// <summary>
    /// Both conditions are required; an unknown new-user flag has already become false in
    /// IsRegistration.
    /// </summary>
    public static bool ShouldShowIntroOffer(bool isRegistration, bool offerEnabled) =>
        isRegistration && offerEnabled;
}
