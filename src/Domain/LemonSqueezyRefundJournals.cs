namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// What one order's refunds are remembered as - and where.
/// </summary>
/// <remarks>
/// <para>
/// A record is keyed by its order's id (<see cref="Key" />) and holds the
/// refund's name, the amount refunded and the order's total it was taken
/// against, separated by <c>;</c>.
/// </para>
/// <para>
/// The refund's name is the SHA-256 of the provider's refund id
/// (<see cref="RefundKey" />), so the name is the same wherever the id is
/// read and nothing depends on the id's own alphabet.
/// </para>
/// </remarks>
internal static class LemonSqueezyRefundJournals
{
    /// <summary>What one of the journals' keys opens with.</summary>
    private const string KeyPrefix = "lsq:refund:";

    /// <summary>
    /// The key prefixes of the nine partitions the journals' keys spread
    /// over - one per leading digit of an order id.
    /// </summary>
    public static IReadOnlyList<string> KeyPartitions { get; } = Enumerable.Range(1, 9)
        .Select(digit => KeyPrefix + digit.ToString(CultureInfo.InvariantCulture))
        .ToList();

    /// <summary>The separator between a record's fields (<see cref="Write" />).</summary>
    private const char Separator = ';';

    /// <summary>How many fields one record has.</summary>
    private const int Parts = 3;

    /// <summary>What every name is - the hash's own length in hex.</summary>
    private const int DigestLength = 64;

    /// <summary>
    /// One order's journal's key - only for a well-formed order id.
    /// </summary>
    public static string Key(string orderId)
    {
        // The parsed number is discarded. The call only makes sure no key is built from an id that
        // ReadNumber does not accept.
        _ = LemonSqueezyIdentifiers.ReadNumber(orderId)
            ?? throw new ArgumentException("Not an order id.", nameof(orderId));

        // Order id "123" gives "lsq:refund:123", which falls under the partition "lsq:refund:1" in
        // KeyPartitions.
        return KeyPrefix + orderId;
    }

    /// <summary>One record as it is stored - the string <see cref="Read" /> reads.</summary>
    public static string Write(LemonSqueezyRefundStart journal) =>
        string.Join(Separator, [
            journal.RefundKey,
            journal.AmountMinor.ToString(CultureInfo.InvariantCulture),
            journal.ExpectedTotalMinor.ToString(CultureInfo.InvariantCulture),
        ]);

    /// <summary>The three fields of one record, or nothing when it is not one.</summary>
    public static LemonSqueezyRefundStart? Read(string? stored)
    {
        // A null record becomes one empty field, fails the pattern below and reads as nothing
        // instead of throwing.
        var fields = (stored ?? string.Empty).Split(Separator);

        // The record needs exactly three fields and a 64-character lower-case hex name, as
        // RefundKey writes it. NumberStyles.None rejects signs, spaces and separators, so "-5" or
        // "1,000" read as no record. So does a number above long.MaxValue.
        return fields is [{ Length: DigestLength } name, var amount, var total]
            && name.All(c => char.IsAsciiHexDigitLower(c) || char.IsAsciiDigit(c))
            && long.TryParse(amount, NumberStyles.None, CultureInfo.InvariantCulture, out var amountMinor)
            && long.TryParse(total, NumberStyles.None, CultureInfo.InvariantCulture, out var expectedTotalMinor)
                ? new LemonSqueezyRefundStart(name, amountMinor, expectedTotalMinor)
                : null;
    }

    /// <summary>
    /// A record in the older layout, which opens with the order's id ahead
    /// of the three fields <see cref="Read" /> reads - nothing when it is
    /// not one, or when it belongs to another order.
    /// </summary>
    /// <param name="stored">What the storage returned for it.</param>
    /// <param name="orderId">The order's id the record must open with.</param>
    public static LemonSqueezyRefundStart? ReadLegacy(string? stored, string orderId)
    {
        var fields = (stored ?? string.Empty).Split(Separator);

        // The older layout has four fields with the order id first. The id must match exactly, so
        // another order's record is never taken for this one. The other three fields are re-joined
        // and read like a current record.
        return fields is [var order, _, _, _]
            && order == orderId
                ? Read(string.Join(Separator, fields.Skip(1)))
                : null;
    }

    /// <summary>What a refund id's name is - hashed, for the reasons the type's documentation gives.</summary>
    public static string RefundKey(string refundId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(refundId))).ToLowerInvariant();
}
