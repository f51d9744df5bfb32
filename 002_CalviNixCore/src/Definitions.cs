/*
 * Immutable result records for sign-in, activation, code and OAuth calls, where a nullable token
 * or user may be absent from a result.
 */
using System.Text.Json;
using System.Text.Json.Serialization;


namespace CalviNix.Core
{
    public sealed record CheckCallResult(
        bool Verified,
        string Status,
        string? AccessToken,
        User User);
    /// <summary>
    /// The last three members default to null, so callers may pass just the two flags.
    /// </summary>
    public sealed record ActivationStatus(
     bool Activated,
     bool CodeReady,
     bool? AutoLogin = null,
     string? AccessToken = null,
     User? User = null);
    public sealed record OAuthResult(string AccessToken, User User, bool IsNew);
    public sealed record VerifyResult(string AccessToken, User User);
    public sealed record RequestCodeEmailResult(
        bool Ok, string? Status, string? Channel, string? PollToken);

    public sealed record CheckEmailMagicResult(
        bool Verified, string? AccessToken, User? User, bool IsNew);
}
