using System;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
///     A Lemon Squeezy call that did not succeed, together with what it proves about
///     the outcome.
/// </summary>
abstract class LemonSqueezyCallException(string message, bool provesNoEffect) : Exception(message)
{
    /// <summary>
    ///     True when the error proves no effect could have occurred. False when the
    ///     effect is, or may be, in doubt.
    /// </summary>
    public bool ProvesNoEffect { get; } = provesNoEffect;
}
