namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

/// <summary>
/// How recording a delivered order left the checkout's order pin.
/// </summary>
internal enum LemonSqueezyRecordOutcome
{
    /// <summary>The pin was empty and now names the delivered order.</summary>
    Recorded = 1,

    /// <summary>The pin already named the delivered order.</summary>
    AlreadyRecorded = 2,

    /// <summary>The pin already named another order and keeps it.</summary>
    KeptOther = 3,

    /// <summary>
    /// The pin named another order of the same checkout and now names the delivered order.
    /// </summary>
    Replaced = 4,
}
