namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// The order Lemon Squeezy assigned to a host order, kept for the quiet return check.
/// </summary>
/// <param name="OrderId">The order Lemon Squeezy assigned, as it reports it.</param>
internal sealed record LemonSqueezyOrderRecord(string OrderId);
