namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// An order as the API reports it. <see cref="InvoiceAmountMinor"/> picks the figure an invoice
/// is for from <see cref="TotalMinor"/> and <see cref="SubtotalMinor"/>, by <see cref="TaxInclusive"/>.
/// </summary>
/// <param name="Id">The Lemon Squeezy order id, as the API reports it.</param>
/// <param name="StoreId">The Lemon Squeezy store id the order belongs to.</param>
/// <param name="Status">The order status, as the API reports it.</param>
/// <param name="Currency">The order's currency, as Lemon Squeezy reports it.</param>
/// <param name="TotalMinor">The order total, in minor units.</param>
/// <param name="RefundedMinor">The refunded total, in minor units.</param>
/// <param name="TestMode">Whether the order was a test-mode payment.</param>
/// <param name="SubtotalMinor">The base amount of the order, in minor units.</param>
/// <param name="TaxInclusive">Whether the order's prices include tax.</param>
internal sealed record LemonSqueezyOrder(
    string? Id,
    long? StoreId,
    string? Status,
    string? Currency,
    long? TotalMinor,
    long? RefundedMinor,
    bool? TestMode,
    long? SubtotalMinor,
    bool? TaxInclusive
)
{
    /// <summary>
    /// The amount an invoice is for — the total where prices include tax, otherwise the
    /// subtotal; none where the flag is absent.
    /// </summary>
    public long? InvoiceAmountMinor => TaxInclusive switch
    {
        true => TotalMinor,
        false => SubtotalMinor,
        null => null,
    };

    /// <summary>Whether this order payload is the requested order.</summary>
    public bool IsFor(string? requestedId) => string.Equals(Id, requestedId, StringComparison.Ordinal);
}
