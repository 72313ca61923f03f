namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

using System.Linq;

/// <summary>
/// Reads the client's billing country as an ISO-3166 alpha-2 code so it can prefill the
/// Lemon Squeezy checkout's country select.
/// </summary>
/// <remarks>
/// Only the shape of the code is checked; whether Lemon Squeezy accepts that country is
/// left to the checkout page, where the buyer can correct it.
/// </remarks>
internal static class LemonSqueezyBillingCountries
{
    /// <summary>The length every ISO-3166 alpha-2 code must have.</summary>
    public const int CodeLength = 2;

    /// <summary>
    /// <paramref name="billingCountry"/> as the uppercase prefill value, or null when it is
    /// not a billing country to send.
    /// </summary>
    public static string? Prefill(string? billingCountry)
    {
        // A null input stays null here and yields null. Surrounding spaces are dropped and case is
        // normalized, so " de " becomes "DE". An unassigned code of the right shape still passes.
        var trimmed = billingCountry?.Trim();

        // char.IsAsciiLetter, not char.IsLetter — the latter admits non-Latin letters,
        // none of which belong in this query parameter.
        return trimmed is { Length: CodeLength } code && code.All(char.IsAsciiLetter)
            ? code.ToUpperInvariant()
            : null;
    }
}
