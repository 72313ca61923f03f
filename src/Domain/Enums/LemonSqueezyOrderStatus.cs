namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

/// <summary>What an order's own answer says has happened to it.</summary>
internal enum LemonSqueezyOrderStatus
{
    /// <summary>The answer did not name a status this plugin knows.</summary>
    Unknown = 1,

    /// <summary>The order was issued but its payment has not taken yet.</summary>
    Pending = 2,

    /// <summary>The payment was not taken and the order keeps no charge.</summary>
    Failed = 3,

    /// <summary>The order is paid.</summary>
    Paid = 4,

    /// <summary>The order was refunded in full.</summary>
    Refunded = 5,

    /// <summary>Part of the order was refunded.</summary>
    PartialRefund = 6,

    /// <summary>The order was flagged as fraudulent.</summary>
    Fraudulent = 7,
}
