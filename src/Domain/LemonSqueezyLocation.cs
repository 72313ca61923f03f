using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// Where the customer is taken after paying, together with the checkout, the host order number
/// and the Lemon Squeezy order recorded for it.
/// </summary>
internal sealed record LemonSqueezyLocation(
    LemonSqueezyLocationKind Kind,
    LemonSqueezyCheckout? Checkout,
    string? OrderNumber,
    LemonSqueezyOrderRecord? Order
);
