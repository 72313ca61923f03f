using System.Text.Json.Serialization;
namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;
/// <summary>
/// Customer billing address as returned by the API; only the country is
/// carried.
/// </summary>
internal sealed record LemonSqueezyBillingAddressWire(
    [property: JsonPropertyName("country")] string Country);
