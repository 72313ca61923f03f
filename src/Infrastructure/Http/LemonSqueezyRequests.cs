/*
 * Builds the JSON:API bodies that LemonSqueezyApiClient posts for creating a checkout and
 * refunding an order, and holds the resource type names that the client also checks response data
 * against. Both bodies go through the shared LemonSqueezyJson options, and relationship ids are
 * written as invariant-culture strings.
 */
using System.Globalization;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Http;

internal static class LemonSqueezyRequests
{
    /// <summary>
    /// These strings serve both ways: they become data.type in outgoing bodies, and Read in the API
    /// client rejects any answer whose data.type differs.
    /// </summary>
    public const string CheckoutsType = "checkouts";
    public const string OrdersType = "orders";
    public const string StoresType = "stores";
    public const string VariantsType = "variants";

    /// <summary>
    /// Applied to UtcDateTime, so the literal Z is correct whatever the input offset; 14:00 at
    /// +02:00 is written as 12:00:00Z.
    /// </summary>
    private const string ExpiryFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    public static string CreateCheckout(LemonSqueezyCheckoutOrder order)
    {
        // The variant id appears twice, as the only enabled variant in the product options and as
        // the variant relationship. The order number goes into custom data under the key
        // LemonSqueezyCustomData later reads back, and the billing address is left null when no
        // country is given.
        return JsonSerializer.Serialize(
            new LemonSqueezyCheckoutRequestWire(
                new LemonSqueezyCheckoutRequestDataWire(
                    CheckoutsType,
                    new LemonSqueezyCheckoutRequestAttributesWire(
                        order.AmountMinor,
                        new LemonSqueezyProductOptionsWire(
                            order.ProductName,
                            order.ReturnUrl,
                            [order.VariantId]),
                        new LemonSqueezyCheckoutOptionsWire(false, order.Locale),
                        new LemonSqueezyCustomDataWire(
                            new Dictionary<string, string>
                            {
                                [LemonSqueezyOrderLink.CustomDataKey] = order.OrderNumber,
                            },
                            order.PayerEmail,
                            order.PayerName,
                            order.BillingCountry is null
                                ? null
                                : new LemonSqueezyBillingAddressWire(order.BillingCountry)),
                        order.ExpiresAt.UtcDateTime.ToString(ExpiryFormat, CultureInfo.InvariantCulture),
                        order.TestMode),
                    new LemonSqueezyCheckoutRelationshipsWire(
                        Relationship(StoresType, order.StoreId),
                        Relationship(VariantsType, order.VariantId)))),
            LemonSqueezyJson.Options);
    }

    /// <summary>
    /// The order id is carried in the body's data as well as in the refund path the client builds,
    /// and the amount stays in minor units.
    /// </summary>
    public static string RefundOrder(string orderId, long amountMinor)
    {
        return JsonSerializer.Serialize(
            new LemonSqueezyRefundRequestWire(
                new LemonSqueezyRefundRequestDataWire(
                    OrdersType,
                    orderId,
                    new LemonSqueezyRefundRequestAttributesWire(amountMinor))),
            LemonSqueezyJson.Options);
    }

    /// <summary>
    /// Ids are longs in the domain, but the identifier object takes a string; invariant formatting
    /// keeps 12345 as "12345" under any culture.
    /// </summary>
    private static LemonSqueezyRelationshipWire Relationship(string type, long id)
    {
        return new LemonSqueezyRelationshipWire(
            new LemonSqueezyResourceIdentifierWire(
                type,
                id.ToString(CultureInfo.InvariantCulture)));
    }
}
