namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Http;

/// <summary>
/// The names under which the calls to Lemon Squeezy are reported.
/// </summary>
internal static class LemonSqueezyOperations
{
    /// <summary>Opening a hosted checkout.</summary>
    public const string CreateCheckout = "create checkout";

    /// <summary>Reading a checkout.</summary>
    public const string GetCheckout = "get checkout";

    /// <summary>Reading an order.</summary>
    public const string GetOrder = "get order";

    /// <summary>Taking a refund of an order.</summary>
    public const string RefundOrder = "refund order";

    /// <summary>Reading a store.</summary>
    public const string GetStore = "get store";

    /// <summary>Reading a variant.</summary>
    public const string GetVariant = "get variant";
}
