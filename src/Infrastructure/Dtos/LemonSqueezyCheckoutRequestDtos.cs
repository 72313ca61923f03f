/*
 * Serialization shapes for an outgoing checkout request: a top-level "data" object carrying a type
 * string, attributes and relationships, plus a custom-data object made of a string dictionary and
 * optional contact fields.
 */
namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;

using System.Collections.Generic;
using System.Text.Json.Serialization;

internal sealed record LemonSqueezyCheckoutRequestDataWire(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("attributes")] LemonSqueezyCheckoutRequestAttributesWire Attributes,
    [property: JsonPropertyName("relationships")] LemonSqueezyCheckoutRelationshipsWire Relationships);

internal sealed record LemonSqueezyCheckoutRequestWire([property: JsonPropertyName("data")] LemonSqueezyCheckoutRequestDataWire Data);

/// <summary>
/// Custom is always written, even when empty, while Email, Name and BillingAddress default to null
/// and are then left out of the JSON entirely rather than sent as null.
/// </summary>
internal sealed record LemonSqueezyCustomDataWire(
    [property: JsonPropertyName("custom")] IReadOnlyDictionary<string, string> Custom,
    [property: JsonPropertyName("email"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Email = null,
    [property: JsonPropertyName("name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name = null,
    [property: JsonPropertyName("billing_address"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LemonSqueezyBillingAddressWire? BillingAddress = null);
