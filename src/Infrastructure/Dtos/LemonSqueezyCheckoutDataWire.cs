using System.Text.Json;
using System.Text.Json.Serialization;
namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;
/// <summary>
/// checkout_data envelope. Contains the project's "custom" sub-object, which
/// the API echoes back; reading it re-carries the local order number the
/// client generated.
/// </summary>
internal sealed record LemonSqueezyCheckoutDataWire(
    [property: JsonPropertyName("custom")] JsonElement? Custom);
