namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

/// <summary>
/// Why the plugin refuses a setting, a checkout, an order or a refund.
/// </summary>
internal enum LemonSqueezyRejection
{
    /// <summary>The catalogue names no setting under the key.</summary>
    SettingMissing = 1,

    /// <summary>The value under the key is not what the key must hold.</summary>
    SettingInvalid = 2,

    /// <summary>The same key is configured for both modes.</summary>
    SameKeyForBothModes = 3,

    /// <summary>The checkout is not in a state its order may be paid through.</summary>
    CheckoutNotUsable = 4,

    /// <summary>The checkout answer is not the store, variant and mode the plugin is pointed at.</summary>
    ForeignCheckoutPage = 5,

    /// <summary>Lemon Squeezy does not hold a checkout under the recorded id.</summary>
    CheckoutUnknown = 6,

    /// <summary>The answer carries an id other than the one asked for.</summary>
    AnswerForAnotherResource = 7,

    /// <summary>The order is not of the store, variant and mode the plugin is pointed at.</summary>
    OrderNotRecorded = 9,

    /// <summary>Lemon Squeezy does not hold an order under the reference.</summary>
    OrderUnknown = 10,

    /// <summary>The order's payment has not taken, so nothing was charged.</summary>
    OrderNotPaid = 11,

    /// <summary>The order is in a currency other than the configured one.</summary>
    UnsupportedCurrency = 12,

    /// <summary>The order's answer does not carry a refundable amount.</summary>
    AmountUnreadable = 13,

    /// <summary>The stated refund is larger than the order still funds.</summary>
    RefundExceedsOrder = 14,

    /// <summary>Lemon Squeezy reports the order as not yet refunded after a refund was taken.</summary>
    RefundNotConfirmed = 15,

    /// <summary>A refund was taken but the answer carrying its outcome was never read.</summary>
    RefundOutcomeUnclear = 16,

    /// <summary>The order's refunded amount does not equal the confirmed refund.</summary>
    RefundChanged = 17,
}
