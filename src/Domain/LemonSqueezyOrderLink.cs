using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// Tying a Lemon Squeezy order back to the panel order it was paid for — through the checkout
/// custom data Lemon Squeezy carries, and through host cache entries keyed by the order number.
/// </summary>
internal static class LemonSqueezyOrderLink
{
    /// <summary>The checkout custom data key echoed back on every order payload.</summary>
    public const string CustomDataKey = "hostpanel_order";

    /// <summary>The longest order number accepted.</summary>
    public const int MaxOrderNumberLength = 64;

    /// <summary>The prefix of the host cache entry recording a Lemon Squeezy order for a host order.</summary>
    private const string KeyPrefix = "lsq:order:";

    /// <summary>The prefix of the host cache entry recording the checkout taken for a host order.</summary>
    private const string CheckoutKeyPrefix = "lsq:checkout:";

    /// <summary>The number of hex digits.</summary>
    private const int HexDigits = 16;

    /// <summary>
    /// Whether a value is fit to carry — an order number arrives arbitrary.
    /// </summary>
    public static bool IsOrderNumber([NotNullWhen(true)] string? orderNumber)
        => !string.IsNullOrEmpty(orderNumber)
            && orderNumber.Length <= MaxOrderNumberLength
            && !char.IsWhiteSpace(orderNumber[0])
            && !char.IsWhiteSpace(orderNumber[^1])
            && !orderNumber.Any(char.IsControl);

    /// <summary>The cache key recording the order Lemon Squeezy recorded for a host order number.</summary>
    /// <exception cref="ArgumentException"><paramref name="orderNumber"/> is not an order number.</exception>
    public static string StoreKey(string orderNumber) => Digested(KeyPrefix, orderNumber);

    /// <summary>The cache key recording the checkout a host order was taken to.</summary>
    /// <exception cref="ArgumentException"><paramref name="orderNumber"/> is not an order number.</exception>
    public static string CheckoutKey(string orderNumber) => Digested(CheckoutKeyPrefix, orderNumber);

    /// <summary>The directory prefixes partitioning every cache key this plugin uses.</summary>
    public static IReadOnlyList<string> KeyPartitions { get; } = new[] { KeyPrefix, CheckoutKeyPrefix }
        .SelectMany(prefix => Enumerable.Range(0, HexDigits)
            .Select(digit => prefix + digit.ToString("x", System.Globalization.CultureInfo.InvariantCulture)))
        .ToList();

    /// <summary>A fixed-length key from the SHA-256 digest of an order number.</summary>
    private static string Digested(string prefix, string orderNumber)
    {
        // Checked here as well, so no key is ever built for a value the plugin would not carry.
        // Empty, over-long, edge-whitespace or control-character input throws.
        if (!IsOrderNumber(orderNumber))
        {
            throw new ArgumentException("Not an order number.", nameof(orderNumber));
        }

        // Hashing gives every order number the same key length whatever characters it holds. UTF-8
        // keeps the digest stable for a given string, so the same number always finds the same
        // entry.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(orderNumber));

        // Lowercase hex is required because KeyPartitions pairs each prefix with a lowercase digit
        // 0–f, and the key's first digest character has to fall in one of those. A key is the
        // prefix plus 64 characters, e.g. 74 for "lsq:order:".
        return prefix + Convert.ToHexString(digest).ToLowerInvariant();
    }
}
