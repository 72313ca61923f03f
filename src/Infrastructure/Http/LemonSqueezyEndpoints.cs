namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Http;

// Paths that are built rather than written out, so the identifier is always escaped
// and every use names the same resource.
internal static class LemonSqueezyEndpoints
{
    public const string BaseAddress = "https://api.lemonsqueezy.com";
    public const string Checkouts = "/v1/checkouts";

    public static string Checkout(string checkoutId)
    {
        // Example: an id "a/b" becomes "/v1/checkouts/a%2Fb", so an identifier can never add or
        // change a path segment.
        return Checkouts + "/" + Uri.EscapeDataString(checkoutId);
    }

    public static string Order(string orderId)
    {
        return "/v1/orders/" + Uri.EscapeDataString(orderId);
    }

    public static string OrderRefund(string orderId)
    {
        // Refund reuses Order, so both paths escape the order id the same way.
        return Order(orderId) + "/refund";
    }

    public static string Store(string storeId)
    {
        return "/v1/stores/" + Uri.EscapeDataString(storeId);
    }

    public static string Variant(string variantId)
    {
        return "/v1/variants/" + Uri.EscapeDataString(variantId);
    }
}
