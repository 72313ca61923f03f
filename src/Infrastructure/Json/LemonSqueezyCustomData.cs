/*
 * Reads the order number back out of custom data, under the same key LemonSqueezyRequests writes
 * when creating a checkout.
 */
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Json;

internal static class LemonSqueezyCustomData
{
    public static string? OrderNumber(JsonElement? custom)
    {
        // Gives null when custom data is absent or not an object, the key is missing, or the value
        // is not a string, so 42 yields null.
        if (custom is not { ValueKind: JsonValueKind.Object } value
            || !value.TryGetProperty(LemonSqueezyOrderLink.CustomDataKey, out JsonElement orderNumber)
            || orderNumber.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return orderNumber.GetString();
    }
}
