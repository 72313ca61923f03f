namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

/// <summary>
/// The events a Lemon Squeezy webhook signs that this plugin acts on. Any other signed
/// event is receipted with a 200 and no further effect.
/// </summary>
internal enum LemonSqueezyWebhookEvent
{
    /// <summary>Any other signed event; receipted with no effect.</summary>
    Unknown = 1,

    /// <summary>An order of the configured store was created.</summary>
    OrderCreated = 2,

    /// <summary>An order of the configured store was refunded.</summary>
    OrderRefunded = 3,
}
