using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>Reads Lemon Squeezy's identifier shapes.</summary>
internal static class LemonSqueezyIdentifiers
{
    /// <summary>The length of the UUID a Lemon Squeezy checkout is known by.</summary>
    private const int UuidLength = 36;

    /// <summary>The longest digit run accepted as a number (up to 999_999_999_999_999_999).</summary>
    private const int MaxDigits = 18;

    /// <summary>The hyphenated 36-character format a checkout id is written in.</summary>
    private const string UuidFormat = "D";

    /// <summary>
    /// Whether a value is a checkout id — a hyphenated UUID, however it was cased.
    /// </summary>
    public static bool IsCheckoutId(string? value) =>
        value is not null && value.Length == UuidLength
        && Guid.TryParseExact(value, UuidFormat, out _);

    /// <summary>
    /// The number a digit run names, or none. No sign, no separators, no leading zero —
    /// <c>"05"</c> and <c>"+5"</c> are not spellings of five, so a product recorded as a
    /// string among other values must not be read as one.
    /// </summary>
    public static long? ReadNumber(string? value)
        => string.IsNullOrEmpty(value) || value.Length > MaxDigits || value[0] == '0'
            || !value.All(char.IsAsciiDigit)
                ? null
                : long.Parse(value, CultureInfo.InvariantCulture);
}
