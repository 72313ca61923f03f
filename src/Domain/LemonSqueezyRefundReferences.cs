namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

using System.Globalization;

/// <summary>
/// A refund reference's body - the order and the total refunded on it so far.
/// </summary>
internal static class LemonSqueezyRefundReferences
{
    private const string Prefix = "lsq-refund";

    /// <summary>
    /// The reference includes the refunded total, so it changes for an order whenever that total
    /// changes.
    /// </summary>
    public static string For(string orderId, long refundedTotalMinor)
    {
        // Order "42" with 1500 refunded gives "lsq-refund-42-1500".
        return string.Create(CultureInfo.InvariantCulture, $"{Prefix}-{orderId}-{refundedTotalMinor}");
    }
}
