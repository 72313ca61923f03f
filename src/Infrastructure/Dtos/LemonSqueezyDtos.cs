using System.Collections.Generic;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;

/// <summary>
/// Data is nullable, so a relationship whose "data" is null or absent deserializes with Data as
/// null.
/// </summary>
internal sealed record LemonSqueezyRelationshipWire([property: JsonPropertyName("data")] LemonSqueezyResourceIdentifierWire? Data);

internal sealed record LemonSqueezyResourceIdentifierWire(
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("id")] string? Id);

internal sealed record LemonSqueezyOrderAttributesWire(
    [property: JsonPropertyName("store_id")][property: JsonConverter(typeof(LemonSqueezyExactIntegerConverter))] long? StoreId = null,
    [property: JsonPropertyName("currency")] string? Currency = null,
    [property: JsonPropertyName("total")][property: JsonConverter(typeof(LemonSqueezyExactIntegerConverter))] long? Total = null,
    [property: JsonPropertyName("refunded_amount")][property: JsonConverter(typeof(LemonSqueezyExactIntegerConverter))] long? RefundedAmount = null,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("test_mode")] bool? TestMode = null,
    [property: JsonPropertyName("subtotal")][property: JsonConverter(typeof(LemonSqueezyExactIntegerConverter))] long? Subtotal = null,
    [property: JsonPropertyName("tax_inclusive")] bool? TaxInclusive = null)
{
    /// <summary>
    /// The order id is passed in because these attributes do not carry it. Each value, null
    /// included, is handed on unchanged, with Status placed before Currency in the constructor
    /// call.
    /// </summary>
    public LemonSqueezyOrder ToDomain(string id) => new(id, StoreId, Status, Currency, Total, RefundedAmount, TestMode, Subtotal, TaxInclusive);
}

/// <summary>
/// EnabledVariants is not nullable, unlike Name and RedirectUrl.
/// </summary>
internal sealed record LemonSqueezyProductOptionsWire(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("redirect_url")] string? RedirectUrl,
    [property: JsonPropertyName("enabled_variants")] IReadOnlyList<long> EnabledVariants);

/// <summary>
/// The refund body's type, id, attributes and amount are all non-nullable, so every one must be
/// given to build a request.
/// </summary>
internal sealed record LemonSqueezyRefundRequestWire([property: JsonPropertyName("data")] LemonSqueezyRefundRequestDataWire Data);
internal sealed record LemonSqueezyRefundRequestDataWire(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("attributes")] LemonSqueezyRefundRequestAttributesWire Attributes);
internal sealed record LemonSqueezyRefundRequestAttributesWire([property: JsonPropertyName("amount")] long Amount);
