// Stand-in for the Lemon Squeezy API (https://api.lemonsqueezy.com): an HttpMessageHandler that answers in process,
// from an account set in configuration, the JSON:API calls the plugin makes, and queues the signed webhook
// deliveries Lemon Squeezy would send.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace LemonSqueezy;

/// <summary>A webhook delivery as Lemon Squeezy posts it: the raw body and its X-Signature.</summary>
public sealed record LemonSqueezyDelivery(string Body, string Signature);

/// <summary>
/// Serves only single-resource reads of checkouts, orders, stores and variants, plus checkout
/// creation and order refunds. Every other path answers 404 Not Found here, including list
/// endpoints such as GET /v1/orders that Lemon Squeezy offers.
/// </summary>
public sealed class LemonSqueezyApiHandler : HttpMessageHandler
{
    private readonly Dictionary<string, (string Currency, string Subdomain)> _stores = new();
    private readonly HashSet<string> _variants = new();
    private readonly HashSet<string> _apiKeys = new();
    private readonly string _signingSecret;
    private readonly Dictionary<string, JsonObject> _checkouts = new();
    private readonly Dictionary<string, (JsonObject Attributes, JsonNode? Custom)> _orders = new();
    private readonly List<LemonSqueezyDelivery> _deliveries = new();
    private long _lastOrderId;

    /// <summary>
    /// The account: Stores (Id, Currency, Subdomain), Variants (ids), ApiKeys and SigningSecret.
    /// </summary>
    public LemonSqueezyApiHandler(IConfiguration account)
    {
        foreach (var store in account.GetSection("Stores").GetChildren())
        {
            _stores[store["Id"]!] = (store["Currency"]!, store["Subdomain"]!);
        }

        _variants.UnionWith(account.GetSection("Variants").GetChildren().Select(variant => variant.Value!));
        _apiKeys.UnionWith(account.GetSection("ApiKeys").GetChildren().Select(key => key.Value!));
        _signingSecret = account["SigningSecret"]!;
    }

    /// <summary>
    /// The payer pays the checkout: an order is made with the checkout's price, store, mode and custom data, with
    /// the status "paid" or the outcome named. Returns the order's id.
    /// </summary>
    public string Pay(string checkoutId, string outcome = "paid")
    {
        lock (_orders)
        {
            var checkout = _checkouts[checkoutId];
            var storeId = checkout["store_id"]!.GetValue<long>().ToString(CultureInfo.InvariantCulture);
            var price = checkout["custom_price"]!.GetValue<long>();
            var orderId = (++_lastOrderId).ToString(CultureInfo.InvariantCulture);
            // Orders here carry only these eight attributes, whereas Lemon Squeezy's orders also
            // hold fields such as identifier, user_email and total_formatted. They also come into
            // being only through this method, never through a payer.
            var order = new JsonObject
            {
                ["store_id"] = checkout["store_id"]!.DeepClone(),
                ["currency"] = _stores[storeId].Currency,
                ["subtotal"] = price,
                ["total"] = price,
                ["tax_inclusive"] = false,
                ["refunded_amount"] = 0L,
                ["status"] = outcome,
                ["test_mode"] = checkout["test_mode"]?.DeepClone(),
            };
            _orders[orderId] = (order, checkout["checkout_data"]?["custom"]?.DeepClone());
            Queue("order_created", orderId);
            return orderId;
        }
    }

    /// <summary>Takes the webhook deliveries queued since the last call.</summary>
    public IReadOnlyList<LemonSqueezyDelivery> TakeDeliveries()
    {
        lock (_orders)
        {
            var taken = _deliveries.ToList();
            _deliveries.Clear();
            return taken;
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
        lock (_orders)
        {
            var response = Answer(request, body);
            response.RequestMessage = request;
            return response;
        }
    }

    private HttpResponseMessage Answer(HttpRequestMessage request, JsonNode? body)
    {
        if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { } key } || !_apiKeys.Contains(key))
        {
            return Error(HttpStatusCode.Unauthorized, "Unauthorized");
        }

        var path = request.RequestUri!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var post = request.Method == HttpMethod.Post;
        // A store read returns only its currency and a variant read an empty attribute object.
        // Lemon Squeezy instead returns attributes such as name and slug for a store, and name and
        // price for a variant.
        return path switch
        {
            ["v1", "checkouts"] when post => CreateCheckout(body),
            ["v1", "checkouts", var id] when !post => Found("checkouts", id, _checkouts.GetValueOrDefault(id)),
            ["v1", "orders", var id] when !post => Found("orders", id, _orders.GetValueOrDefault(id).Attributes),
            ["v1", "orders", var id, "refund"] when post => Refund(id, body),
            ["v1", "stores", var id] when !post => Found(
                "stores", id, _stores.TryGetValue(id, out var store) ? new JsonObject { ["currency"] = store.Currency } : null),
            ["v1", "variants", var id] when !post => Found("variants", id, _variants.Contains(id) ? new JsonObject() : null),
            _ => Error(HttpStatusCode.NotFound, "Not Found"),
        };
    }

    private HttpResponseMessage CreateCheckout(JsonNode? body)
    {
        var storeId = (string?)body?["data"]?["relationships"]?["store"]?["data"]?["id"];
        var variantId = (string?)body?["data"]?["relationships"]?["variant"]?["data"]?["id"];
        if (storeId is null || !_stores.TryGetValue(storeId, out var store))
        {
            return Error(HttpStatusCode.UnprocessableEntity, "Unprocessable Entity", "/data/relationships/store");
        }

        if (variantId is null || !_variants.Contains(variantId))
        {
            return Error(HttpStatusCode.UnprocessableEntity, "Unprocessable Entity", "/data/relationships/variant");
        }

        var sent = body!["data"]!["attributes"]!;
        var id = Guid.NewGuid().ToString();
        var checkout = new JsonObject
        {
            ["store_id"] = long.Parse(storeId, CultureInfo.InvariantCulture),
            ["variant_id"] = long.Parse(variantId, CultureInfo.InvariantCulture),
            ["custom_price"] = sent["custom_price"]?.DeepClone(),
            ["test_mode"] = sent["test_mode"]?.DeepClone(),
            ["expires_at"] = sent["expires_at"]?.DeepClone(),
            ["checkout_data"] = sent["checkout_data"]?.DeepClone(),
            ["url"] = $"https://{store.Subdomain}.lemonsqueezy.com/checkout/custom/{id}",
        };
        _checkouts[id] = checkout;
        return Document(HttpStatusCode.Created, "checkouts", id, checkout);
    }

    private HttpResponseMessage Refund(string orderId, JsonNode? body)
    {
        if (!_orders.TryGetValue(orderId, out var order))
        {
            return Error(HttpStatusCode.NotFound, "Not Found");
        }

        var amount = body?["data"]?["attributes"]?["amount"]?.GetValue<long>() ?? 0;
        var total = order.Attributes["total"]!.GetValue<long>();
        var refunded = order.Attributes["refunded_amount"]!.GetValue<long>();
        if (amount <= 0 || amount > total - refunded)
        {
            return Error(HttpStatusCode.UnprocessableEntity, "Unprocessable Entity", "/data/attributes/amount");
        }

        order.Attributes["refunded_amount"] = refunded + amount;
        order.Attributes["status"] = refunded + amount == total ? "refunded" : "partial_refund";
        Queue("order_refunded", orderId);
        return Document(HttpStatusCode.OK, "orders", orderId, order.Attributes);
    }

    private void Queue(string eventName, string orderId)
    {
        var (attributes, custom) = _orders[orderId];
        var body = new JsonObject
        {
            ["meta"] = new JsonObject
            {
                ["event_name"] = eventName,
                ["test_mode"] = attributes["test_mode"]?.DeepClone(),
                ["custom_data"] = custom?.DeepClone(),
            },
            ["data"] = new JsonObject { ["type"] = "orders", ["id"] = orderId, ["attributes"] = attributes.DeepClone() },
        }.ToJsonString();
        var signature = Convert.ToHexString(
            HMACSHA256.HashData(Encoding.UTF8.GetBytes(_signingSecret), Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
        _deliveries.Add(new LemonSqueezyDelivery(body, signature));
    }

    private static HttpResponseMessage Found(string type, string id, JsonObject? attributes) => attributes is null
        ? Error(HttpStatusCode.NotFound, "Not Found")
        : Document(HttpStatusCode.OK, type, id, attributes);

    private static HttpResponseMessage Document(HttpStatusCode status, string type, string id, JsonObject attributes) =>
        Json(status, new JsonObject
        {
            ["data"] = new JsonObject { ["type"] = type, ["id"] = id, ["attributes"] = attributes.DeepClone() },
        });

    private static HttpResponseMessage Error(HttpStatusCode status, string title, string? pointer = null) =>
        Json(status, new JsonObject
        {
            ["errors"] = new JsonArray(new JsonObject
            {
                ["title"] = title,
                ["source"] = pointer is null ? null : new JsonObject { ["pointer"] = pointer },
            }),
        });

    private static HttpResponseMessage Json(HttpStatusCode status, JsonObject document) => new(status)
    {
        Content = new StringContent(document.ToJsonString(), Encoding.UTF8, "application/vnd.api+json"),
    };
}
