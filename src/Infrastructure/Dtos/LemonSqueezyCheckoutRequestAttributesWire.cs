using System.Text.Json.Serialization;
namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;
/// <summary>
/// Attributes of the checkout resource on POST /v1/checkouts (document at
/// https://docs.lemonsqueezy.com/help/checkout/checkout-sessions). The plugin
/// sends a one-off product checkout with a custom price; checkout_data
/// carries the local order number back on the completion webhook.
/// </summary>
internal sealed record LemonSqueezyCheckoutRequestAttributesWire(
    [property: JsonPropertyName("custom_price")] long CustomPrice,
    [property: JsonPropertyName("product_options")] LemonSqueezyProductOptionsWire ProductOptions,
    [property: JsonPropertyName("checkout_options")] LemonSqueezyCheckoutOptionsWire CheckoutOptions,
    [property: JsonPropertyName("checkout_data")] LemonSqueezyCustomDataWire CheckoutData,
    [property: JsonPropertyName("expires_at")] string ExpiresAt,
    [property: JsonPropertyName("test_mode")] bool TestMode);
