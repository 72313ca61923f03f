namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Application.Exceptions;

/// <summary>
/// What a failed exchange with Lemon Squeezy tells the code that took it. Each subtype
/// carries its operation's own classification of what a failure of it proves.
/// </summary>
internal abstract class LemonSqueezyCallException : Exception
{
    /// <summary>
    /// Each subtype fixes ProvesNoEffect when it is constructed. The property has no setter, so it
    /// cannot change afterwards.
    /// </summary>
    protected LemonSqueezyCallException(string message, bool provesNoEffect) : base(message)
    {
        ProvesNoEffect = provesNoEffect;
    }

    /// <summary>
    /// Whether the failure shows the operation took no effect, so a later look can
    /// never find it: true for a request Lemon Squeezy refused, false where an effect
    /// may yet exist.
    /// </summary>
    public bool ProvesNoEffect { get; }
}
