namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// What an order is called on its Lemon Squeezy checkout page.
///
/// The name is the heading the person paying sees: the invoice's
/// description, with the order number as the fallback for a caller that
/// has none.
/// </summary>
internal static class LemonSqueezyProductNames
{
    /// <summary>
    /// The most characters the name may have.
    /// </summary>
    public const int MaxLength = 100;

    /// <summary>
    /// The name to call an order by, cut to <see cref="MaxLength" /> - a
    /// longer one would fail the request, so the payer could not pay at all.
    /// </summary>
    /// <param name="description">The invoice description the host keeps, if it has one.</param>
    /// <param name="orderNumber">The order's number - the fallback.</param>
    public static string For(string? description, string orderNumber)
    {
        // A blank or white-space-only description falls back to the order number. The order number
        // is used untrimmed and is cut like any other name.
        var name = string.IsNullOrWhiteSpace(description) ? orderNumber : description.Trim();

        if (name.Length <= MaxLength)
        {
            return name;
        }

        // Not splitting where the cut falls: one half of a character is not two characters.
        var cut = char.IsHighSurrogate(name[MaxLength - 1]) ? MaxLength - 1 : MaxLength;

        // With a surrogate pair at indexes 99 and 100 the result has 99 characters. Otherwise it
        // has exactly 100.
        return name[..cut];
    }
}
