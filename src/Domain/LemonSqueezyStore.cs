namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

using System;

/// <summary>
/// A Lemon Squeezy store - the account that owns the products, and the
/// currency it charges in.
/// </summary>
internal sealed record LemonSqueezyStore(string Id, string? Currency)
{
    /// <summary>
    /// Whether this is the store the plugin was configured against - only
    /// the exact id qualifies.
    /// </summary>
    public bool IsFor(string requestedId) =>
        string.Equals(Id, requestedId, StringComparison.Ordinal);
}
