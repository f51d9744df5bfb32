/*
 * Carries the HTTP status of a failed billing call, or -1 for an empty response, and prefixes the
 * message with it.
 */
namespace CalviNix.Core;

public sealed class SubscriptionException : Exception
{
    public int StatusCode { get; }

    public SubscriptionException(int statusCode, string message)
        : base($"Subscription [{statusCode}]: {message}")
    {
        StatusCode = statusCode;
    }
}
