namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// Everything a hosted checkout needs, with the amount in minor units. The store and
/// variant come from the mode's own settings family.
/// </summary>
internal sealed record LemonSqueezyCheckoutOrder(
    string OrderNumber,
    long AmountMinor,
    string ReturnUrl,
    string ProductName,
    long StoreId,
    long VariantId,
    bool TestMode,
    DateTimeOffset ExpiresAt,
    string? PayerEmail,
    string? Locale,
    string? PayerName,
    string? BillingCountry = null);
