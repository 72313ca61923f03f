/*
 * Turns a raw webhook body into a delivery record. Malformed JSON or a literal null gives null,
 * while missing sections only leave their fields null.
 */
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Webhooks;

internal sealed class LemonSqueezyWebhookReader : ILemonSqueezyWebhookReader
{
    public LemonSqueezyWebhookDelivery? Read(ReadOnlySpan<byte> body)
    {
        LemonSqueezyWebhookWire? wire;
        try
        {
            wire = JsonSerializer.Deserialize<LemonSqueezyWebhookWire>(body, LemonSqueezyJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }

        if (wire is null)
        {
            return null;
        }

        LemonSqueezyWebhookOrderWire? attributes = wire.Data?.Attributes;
        LemonSqueezyWebhookItemWire? firstItem = attributes?.FirstOrderItem;

        // Test mode falls back from meta to the order attributes to the first order item, and the
        // order number comes from meta custom data.
        return new LemonSqueezyWebhookDelivery(
            wire.Meta?.EventName,
            wire.Meta?.TestMode ?? attributes?.TestMode ?? firstItem?.TestMode,
            wire.Data?.Type,
            wire.Data?.Id,
            attributes?.StoreId,
            attributes?.Status,
            LemonSqueezyCustomData.OrderNumber(wire.Meta?.CustomData));
    }
}
