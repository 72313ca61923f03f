using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// The persisted spellings of a mode, and the translation between them and the store's
/// <c>test_mode</c> flag.
/// </summary>
internal static class LemonSqueezyModes
{
    /// <summary>The spelling of <see cref="LemonSqueezyMode.Test"/> in stored setups.</summary>
    public const string TestName = "test";

    /// <summary>The spelling of <see cref="LemonSqueezyMode.Live"/> in stored setups.</summary>
    public const string LiveName = "live";

    /// <summary>The stored spelling of a mode.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="mode"/> is not a known mode.</exception>
    public static string NameOf(LemonSqueezyMode mode) => mode switch
    {
        LemonSqueezyMode.Test => TestName,
        LemonSqueezyMode.Live => LiveName,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown Lemon Squeezy mode."),
    };

    /// <summary>The mode a stored spelling names, or none for one this plugin did not write.</summary>
    public static LemonSqueezyMode? Read(string? name) => name switch
    {
        TestName => LemonSqueezyMode.Test,
        LiveName => LemonSqueezyMode.Live,
        _ => null,
    };

    /// <summary>The other mode.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="mode"/> is not a known mode.</exception>
    public static LemonSqueezyMode Other(LemonSqueezyMode mode) => mode switch
    {
        LemonSqueezyMode.Test => LemonSqueezyMode.Live,
        LemonSqueezyMode.Live => LemonSqueezyMode.Test,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown Lemon Squeezy mode."),
    };

    /// <summary>The <c>test_mode</c> the API reports for this mode.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="mode"/> is not a known mode.</exception>
    public static bool TestFlag(LemonSqueezyMode mode) => mode switch
    {
        LemonSqueezyMode.Test => true,
        LemonSqueezyMode.Live => false,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown Lemon Squeezy mode."),
    };
}
