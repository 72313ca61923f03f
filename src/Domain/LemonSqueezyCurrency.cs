namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

using System.Linq;

/// <summary>
/// One currency Lemon Squeezy accepts, paired with its ISO 4217 numeric code.
/// </summary>
internal sealed record LemonSqueezyCurrency(string Alpha, string Numeric);

/// <summary>
/// Lookups return null for any code absent from Supported. The caller decides whether that is an
/// error, as the settings' currency reader does.
/// </summary>
internal static class LemonSqueezyCurrencies
{
    /// <summary>
    /// The currencies Lemon Squeezy charges in, with their ISO 4217 numeric codes; a new
    /// currency is one new row, in alphabetical order.
    /// </summary>
    private static readonly LemonSqueezyCurrency[] Supported =
    {
        new LemonSqueezyCurrency("AUD", "036"),
        new LemonSqueezyCurrency("CAD", "124"),
        new LemonSqueezyCurrency("CHF", "756"),
        new LemonSqueezyCurrency("DKK", "208"),
        new LemonSqueezyCurrency("EUR", "978"),
        new LemonSqueezyCurrency("GBP", "826"),
        new LemonSqueezyCurrency("NOK", "578"),
        new LemonSqueezyCurrency("NZD", "554"),
        new LemonSqueezyCurrency("PLN", "985"),
        new LemonSqueezyCurrency("SEK", "752"),
        new LemonSqueezyCurrency("SGD", "702"),
        new LemonSqueezyCurrency("USD", "840"),
    };

    /// <summary>
    /// Matching is ordinal and case-sensitive. The settings reader trims but does not uppercase, so
    /// a configured "usd" finds nothing and is rejected.
    /// </summary>
    public static LemonSqueezyCurrency? FromAlpha(string alpha) =>
        Supported.FirstOrDefault(c => string.Equals(c.Alpha, alpha, StringComparison.Ordinal));
}
