namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// A hosted-checkout field set as the API returns it: the hosted link plus the IDs and
/// limits it carries. <see cref="OrderNumber"/> is our invoice number.
/// </summary>
internal sealed record LemonSqueezyCheckout(
    string? Id,
    long? StoreId,
    long? VariantId,
    long? CustomPriceMinor,
    bool? TestMode,
    DateTimeOffset? ExpiresAt,
    string? Url,
    string? OrderNumber)
{
    /// <summary>
    /// Whether this checkout is the charge <paramref name="requestedId"/> names, compared
    /// ignoring case.
    /// </summary>
    public bool IsFor(string? requestedId) => string.Equals(Id, requestedId, StringComparison.OrdinalIgnoreCase);
}
