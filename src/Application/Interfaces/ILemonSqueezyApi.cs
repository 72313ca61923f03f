namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Application.Interfaces;

using Domain;

/// <summary>
/// Everything the plugin asks of Lemon Squeezy, behind one seam so the application layer
/// knows neither HTTPS nor a URL.
/// </summary>
internal interface ILemonSqueezyApi
{
    /// <summary>Creates a checkout for an order.</summary>
    Task<LemonSqueezyCheckout> CreateCheckoutAsync(
        LemonSqueezyCheckoutOrder order, CancellationToken ct);

    /// <summary>Reads a checkout.</summary>
    Task<LemonSqueezyCheckout?> GetCheckoutAsync(string checkoutId, CancellationToken ct);

    /// <summary>Reads an order.</summary>
    Task<LemonSqueezyOrder?> GetOrderAsync(string orderId, CancellationToken ct);

    /// <summary>
    /// Takes a refund of the stated amount of a paid order.
    /// </summary>
    Task<LemonSqueezyOrder> RefundOrderAsync(
        string orderId, long amountMinor, CancellationToken ct);

    /// <summary>Reads a store.</summary>
    Task<LemonSqueezyStore?> GetStoreAsync(string storeId, CancellationToken ct);

    /// <summary>Reads a variant.</summary>
    Task<LemonSqueezyVariant?> GetVariantAsync(string variantId, CancellationToken ct);
}
