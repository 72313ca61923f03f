namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

/// <summary>What a checkout's own page says about whether its order may be paid.</summary>
internal enum LemonSqueezyCheckoutState
{
    /// <summary>The answer did not name a state this plugin knows.</summary>
    Unknown = 1,

    /// <summary>The checkout is still good and waiting for its order.</summary>
    AwaitingOrder = 2,

    /// <summary>The checkout ran out before anyone paid through it.</summary>
    Expired = 3,

    /// <summary>The checkout never existed in that store and mode.</summary>
    NotFound = 4,
}
