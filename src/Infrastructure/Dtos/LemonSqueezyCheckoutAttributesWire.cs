using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Json;
namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;
/// <summary>
/// Wire projection of a checkouts object's attributes on POST/GET
/// /v1/checkouts. Only the wire-resolved identifiers, the checkout URL and the
/// echoed checkout_data are carried; the "custom" sub-object of checkout_data
/// yields the local order number the client minted.
/// </summary>
internal sealed record LemonSqueezyCheckoutAttributesWire(
    // Read through the shared exact integer converter.
    [property: JsonPropertyName("store_id")]
    [property: JsonConverter(typeof(LemonSqueezyExactIntegerConverter))]
    long? StoreId = null,
    [property: JsonPropertyName("variant_id")]
    [property: JsonConverter(typeof(LemonSqueezyExactIntegerConverter))]
    long? VariantId = null,
    [property: JsonPropertyName("custom_price")]
    [property: JsonConverter(typeof(LemonSqueezyExactIntegerConverter))]
    long? CustomPrice = null,
    [property: JsonPropertyName("checkout_data")] LemonSqueezyCheckoutDataWire? CheckoutData = null,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt = null,
    [property: JsonPropertyName("test_mode")] bool? TestMode = null,
    [property: JsonPropertyName("url")] string? Url = null)
{
    /// <summary>
    /// The id lives on the resource rather than in attributes, so the caller supplies it. Absent
    /// numeric fields, URL and expiry stay null. When checkout_data or its custom object is
    /// missing, null is handed to the order-number lookup.
    /// </summary>
    public LemonSqueezyCheckout ToDomain(string id) => new(
        id,
        StoreId,
        VariantId,
        CustomPrice,
        TestMode,
        ExpiresAt,
        Url,
        LemonSqueezyCustomData.OrderNumber(CheckoutData?.Custom));
}
