namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// Encoding and decoding a <see cref="LemonSqueezyOrderRecord"/> — kept in the cache as one text
/// value: the order id, optionally followed by a legacy suffix after a separator.
/// </summary>
internal static class LemonSqueezyOrderRecords
{
    /// <summary>The separator between the order id and a legacy suffix in a stored record.</summary>
    private const char Separator = ';';

    /// <summary>The stored value for <paramref name="record" />.</summary>
    public static string Write(LemonSqueezyOrderRecord record) => record.OrderId;

    /// <summary>
    /// The record <paramref name="stored" /> names, or none — an id that is not a number, or a
    /// legacy record the legacy reader does not understand, must not be honoured.
    /// </summary>
    public static LemonSqueezyOrderRecord? Read(string? stored)
    {
        if (stored is null)
        {
            return null;
        }

        // Only the first ';' splits: "123;x;y" gives id "123" and leaves the rest to the legacy
        // reader.
        var separator = stored.IndexOf(Separator, StringComparison.Ordinal);
        var orderId = separator < 0 ? stored : stored[..separator];

        // The id must be a digit run with no leading zero. A value carrying a suffix is honoured
        // only if the legacy reader accepts the whole stored text. Write never adds a separator.
        if (LemonSqueezyIdentifiers.ReadNumber(orderId) is null
            || (separator >= 0 && LemonSqueezyRefundJournals.ReadLegacy(stored, orderId) is null))
        {
            return null;
        }

        return new LemonSqueezyOrderRecord(orderId);
    }
}
