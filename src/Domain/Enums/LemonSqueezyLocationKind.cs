namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

/// <summary>Whether an order was issued in the account the payment was sent to.</summary>
internal enum LemonSqueezyLocationKind
{
    /// <summary>The order carries no link, so its location cannot be named.</summary>
    Unknown = 1,

    /// <summary>The order was issued somewhere other than the account the payment was sent to.</summary>
    Mismatch = 2,

    /// <summary>The order is issued in the account the payment was sent to.</summary>
    Located = 3,
}
