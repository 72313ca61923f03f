using System.Text.Json.Serialization;
namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;
/// <summary>Checkout UI options wire projection on POST /v1/checkouts.</summary>
/// <remarks>
/// <see cref="Locale"/> is omitted from the payload while it is null.
/// </remarks>
internal sealed record LemonSqueezyCheckoutOptionsWire(
    [property: JsonPropertyName("discount")] bool Discount,
    [property: JsonPropertyName("locale")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Locale = null);
