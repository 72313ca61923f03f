using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// What locating an order through its checkout found: its kind, with the checkout, the host order number
/// and the Lemon Squeezy order recorded for it.
/// </summary>
internal sealed record LemonSqueezyLocation(
    LemonSqueezyLocationKind Kind,
    LemonSqueezyCheckout? Checkout,
    string? OrderNumber,
    LemonSqueezyOrderRecord? Order
);
