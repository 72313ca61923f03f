namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Lemon Squeezy's webhook signature - HMAC-SHA256 of the raw body, in hex,
/// in the <c>X-Signature</c> header.  Verified over the body the plugin
/// received - re-serialising it would change the bytes and break the check.
/// </summary>
internal static class LemonSqueezyWebhookSignature
{
    /// <summary>What one signature is - the hash's own length in hex.</summary>
    public const int HexLength = 64;

    /// <summary>What the body is signed to with this secret, in lower-case hex.</summary>
    public static string Compute(ReadOnlySpan<byte> body, string secret) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), body)).ToLowerInvariant();

    /// <summary>
    /// Whether the header is what the body was signed to produce - compared
    /// byte for byte and without stopping early, because a comparison that
    /// stops at the first difference tells an attacker how much of a
    /// guessed signature was right.
    /// </summary>
    public static bool IsValid(ReadOnlySpan<byte> body, string? signature, string secret) =>
        signature is { Length: HexLength }
        && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Compute(body, secret)),
            Encoding.UTF8.GetBytes(signature));
}
