namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

using System;

/// <summary>
/// A Lemon Squeezy variant - what the checkout sells.
/// </summary>
internal sealed record LemonSqueezyVariant(string Id)
{
    /// <summary>
    /// Whether this is the variant the plugin was configured against - the
    /// read by id must come back with its own id, not some other one.
    /// </summary>
    public bool IsFor(string requestedId) =>
        string.Equals(Id, requestedId, StringComparison.Ordinal);
}
