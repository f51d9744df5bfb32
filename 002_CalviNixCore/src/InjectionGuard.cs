/*
 * Refuses to inject the same text again within 30 seconds of its last accepted injection,
 * comparing SHA-256 hex digests.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalviNix.Core;

public sealed class InjectionGuard
{
    public const double DedupWindowSec = 30.0;

    private double _lastInjectAtSec = double.NegativeInfinity;
    private string _lastTextHash = "";

    public bool ShouldInject(string text, double nowSec)
    {
        string hash = Hash(text);
        // Rejected calls leave the timestamp alone: "hi" at 0 passes, at 20 is refused, at 31
        // passes. Negative infinity lets the first call pass.
        if (hash == _lastTextHash && (nowSec - _lastInjectAtSec) < DedupWindowSec)
            return false;
        _lastTextHash = hash;
        _lastInjectAtSec = nowSec;
        return true;
    }

    private static string Hash(string text)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }
}
