namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

/// <summary>
/// Which half of a Lemon Squeezy account the plugin is pointed at.
/// </summary>
internal enum LemonSqueezyMode
{
    /// <summary>The test half of the account: its own API key, store and variant.</summary>
    Test = 1,

    /// <summary>The live half of the account: its own API key, store and variant.</summary>
    Live = 2,
}
