using System.Text.Json;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;

internal sealed record LemonSqueezyResourceWire<TAttributes>(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("attributes")] TAttributes Attributes)
    where TAttributes : class;

internal sealed record LemonSqueezyStoreAttributesWire(
    [property: JsonPropertyName("currency")] string? Currency = null)
{
    /// <summary>
    /// Currency stays null when the store JSON omits it.
    /// </summary>
    public LemonSqueezyStore ToDomain(string id) => new(id, Currency);
}

internal sealed record LemonSqueezyVariantAttributesWire
{
    /// <summary>
    /// No attributes are mapped, so the variant is built from the envelope id alone.
    /// </summary>
    public LemonSqueezyVariant ToDomain(string id) => new(id);
}

internal sealed record LemonSqueezyWebhookWire(
    [property: JsonPropertyName("meta")] LemonSqueezyWebhookMetaWire? Meta = null,
    [property: JsonPropertyName("data")] LemonSqueezyWebhookDataWire? Data = null);

internal sealed record LemonSqueezyWebhookMetaWire(
    [property: JsonPropertyName("event_name")] string? EventName = null,
    [property: JsonPropertyName("test_mode")] bool? TestMode = null,
    [property: JsonPropertyName("custom_data")] JsonElement? CustomData = null);

internal sealed record LemonSqueezyWebhookDataWire(
    [property: JsonPropertyName("type")] string? Type = null,
    [property: JsonPropertyName("id")] string? Id = null,
    [property: JsonPropertyName("attributes")] LemonSqueezyWebhookOrderWire? Attributes = null);

/// <summary>
/// StoreId is parsed by LemonSqueezyExactIntegerConverter, not the default number handling.
/// </summary>
internal sealed record LemonSqueezyWebhookOrderWire(
    [property: JsonPropertyName("store_id")]
    [property: JsonConverter(typeof(LemonSqueezyExactIntegerConverter))]
    long? StoreId = null,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("test_mode")] bool? TestMode = null,
    [property: JsonPropertyName("first_order_item")] LemonSqueezyWebhookItemWire? FirstOrderItem = null);

internal sealed record LemonSqueezyWebhookItemWire(
    [property: JsonPropertyName("test_mode")] bool? TestMode);
