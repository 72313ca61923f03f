using System.Text.Json.Serialization;
namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;
/// <summary>
/// Relationships of the checkout resource: the store and the variant it
/// belongs to.
/// </summary>
internal sealed record LemonSqueezyCheckoutRelationshipsWire(
    [property: JsonPropertyName("store")] LemonSqueezyRelationshipWire Store,
    [property: JsonPropertyName("variant")] LemonSqueezyRelationshipWire Variant);
