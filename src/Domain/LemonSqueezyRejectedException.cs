namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

/// <summary>
/// What Lemon Squeezy refused, as the plugin must hear it.
/// </summary>
/// <remarks>
/// The message names the rejection and, when there is one, the setting it
/// concerns - never a key itself.
/// </remarks>
internal sealed class LemonSqueezyRejectedException : Exception
{
    public LemonSqueezyRejectedException(LemonSqueezyRejection rejection, string? setting = null)
        : base(BuildMessage(rejection, setting))
    {
        Rejection = rejection;
        Setting = setting;
    }

    public LemonSqueezyRejection Rejection { get; }

    public string? Setting { get; }

    /// <summary>
    /// The message carries only the rejection's name and the setting's name, never a setting's
    /// value. Without a setting the parentheses are left out.
    /// </summary>
    private static string BuildMessage(LemonSqueezyRejection rejection, string? setting) =>
        setting == null
            ? $"Lemon Squeezy refused: {rejection}."
            : $"Lemon Squeezy refused: {rejection} ({setting}).";
}
