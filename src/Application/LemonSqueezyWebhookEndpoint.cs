namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Application;

using Domain;
using Domain.Enums;
using global::Hostpanel.Sdk.Plugins.Endpoints;
using global::Hostpanel.Sdk.Plugins.Enums;
using global::Hostpanel.Sdk.Plugins.Host;
using global::Hostpanel.Sdk.Plugins.Store;
using Interfaces;
using Microsoft.Extensions.Logging;
using System.Net;

/// <summary>
/// The store's delivery point on the host. Lemon Squeezy signs whatever it posts with
/// the store's shared secret. The endpoint proves the signature, keeps only the paid- and
/// refunded-order events of the configured store and mode, records them, and asks the host
/// to read a newly recorded order's payment. Every answer is a short plain-text reply.
/// </summary>
internal sealed class LemonSqueezyWebhookEndpoint
{
    /// <summary>The route the endpoint answers on.</summary>
    public const string Route = "/webhook";

    /// <summary>The header Lemon Squeezy carries the delivery's signature in.</summary>
    public const string SignatureHeader = "X-Signature";

    /// <summary>
    /// The most a delivery's body may weigh. A body this large is refused before its
    /// signature is proven.
    /// </summary>
    public const int MaxBodyBytes = 262_144;

    private const string OrdersType = "orders";
    private const string TextPlain = "text/plain; charset=utf-8";
    private const string Acknowledged = "ok";
    private const string Refused = "Invalid webhook";
    private const string NotConfigured = "Webhook is not configured";
    private const string StoreUnavailable = "Try again later";
    private const string RouteNotFoundCode = "route_not_found";

    private readonly LemonSqueezyEnvironment? _environment;
    private readonly string? _secret;
    private readonly ILemonSqueezyWebhookReader _reader;
    private readonly LemonSqueezyOrderStore _orders;
    private readonly ILogger _logger;

    public LemonSqueezyWebhookEndpoint(
        LemonSqueezyEnvironment? environment,
        string? secret,
        ILemonSqueezyWebhookReader reader,
        LemonSqueezyOrderStore orders,
        ILogger logger)
    {
        _environment = environment;
        _secret = secret;
        _reader = reader;
        _orders = orders;
        _logger = logger;
    }

    /// <summary>Verifies the signature and records a paid or refunded order, or refuses.</summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Any other area, method or route is answered as a missing route, in the problem format
        // rather than plain text.
        if (call.Area != PluginArea.Payment || call.Method != PluginRouteMethod.Post
            || call.Route != Route)
        {
            return PluginReply.Problem(
                (int)HttpStatusCode.NotFound, RouteNotFoundCode, null);
        }

        var environment = _environment;
        var secret = _secret;

        if (environment is null || secret is null)
        {
            // Without a store, mode and signing secret nothing can be verified, so the
            // delivery is refused.
            _logger.LogWarning(
                "A Lemon Squeezy webhook arrived but the plugin has no usable store, mode " +
                "and signing secret, so it cannot be verified");

            return Text(HttpStatusCode.BadRequest, NotConfigured);
        }

        // Checked before the signature, so an oversized body is never hashed. The test is strictly
        // greater: a body of exactly 262,144 bytes (256 KiB) still goes on.
        if (call.Body.Length > MaxBodyBytes)
        {
            _logger.LogWarning(
                "A Lemon Squeezy webhook was refused: its body is larger than the " +
                "{Limit} bytes allowed", MaxBodyBytes);

            return Text(HttpStatusCode.BadRequest, Refused);
        }

        // The signature is proven over the delivery's raw bytes; a body no cryptographic
        // signature matches proves nothing and is refused before it is read at all.
        if (!LemonSqueezyWebhookSignature.IsValid(
                call.Body.Span, SingleHeader(call, SignatureHeader), secret))
        {
            _logger.LogWarning(
                "A Lemon Squeezy webhook was refused: its signature is missing or does not " +
                "match");

            return Text(HttpStatusCode.BadRequest, Refused);
        }

        // Parsed only now that the signature holds. A signed body the reader cannot turn into a
        // delivery gets the same 400 as a bad signature.
        var delivery = _reader.Read(call.Body.Span);

        if (delivery is null)
        {
            _logger.LogWarning(
                "A signed Lemon Squeezy webhook was refused: its body is not a delivery");

            return Text(HttpStatusCode.BadRequest, Refused);
        }

        var name = LemonSqueezyStatusWords.Event(delivery.EventName);

        if (name == LemonSqueezyWebhookEvent.Unknown)
        {
            // A signed event this plugin does not act on is still a receipted delivery.
            return Text(HttpStatusCode.OK, Acknowledged);
        }

        var orderId = delivery.OrderId;

        // A missing order id, another resource type, a non-numeric id, another store or the other
        // mode all get 400. An unknown event gets 200 instead.
        if (orderId is null || !IsOrderOf(delivery, orderId, environment))
        {
            _logger.LogWarning(
                "A signed Lemon Squeezy webhook was refused: it is not an order of the " +
                "configured store and {Mode} mode", LemonSqueezyModes.NameOf(environment.Mode));

            return Text(HttpStatusCode.BadRequest, Refused);
        }

        // A delivery that names no order number of this plugin is acknowledged and nothing
        // is asked of the host.
        if (!LemonSqueezyOrderLink.IsOrderNumber(delivery.OrderNumber))
        {
            return Text(HttpStatusCode.OK, Acknowledged);
        }

        bool requestRead;

        // Only a full store is turned into 503. Any other failure while recording is not caught
        // here.
        try
        {
            requestRead = await ApplyAsync(
                name, LemonSqueezyStatusWords.Order(delivery.Status),
                delivery.OrderNumber, orderId, ct).ConfigureAwait(false);
        }
        catch (PluginStoreQuotaException)
        {
            // The plugin store is full, so the order could not be recorded; answering 503
            // lets Lemon Squeezy retry the delivery later.
            _logger.LogWarning(
                "A Lemon Squeezy order could not be recorded: the plugin store is full");

            return Text(HttpStatusCode.ServiceUnavailable, StoreUnavailable);
        }

        // The host is asked to read only for a newly recorded or replaced order, and only when it
        // exposes the payment API. Otherwise the record stands and the reply is still 200.
        if (requestRead
            && call.Host is IPluginHostPaymentApi payments)
        {
            await RequestReadAsync(payments, delivery.OrderNumber, ct).ConfigureAwait(false);
        }

        return Text(HttpStatusCode.OK, Acknowledged);
    }

    private async Task RequestReadAsync(
        IPluginHostPaymentApi payments, string orderNumber, CancellationToken ct)
    {
        var checkout = await _orders.FindCheckoutAsync(orderNumber, ct).ConfigureAwait(false);

        // No checkout is remembered for the order number, so the host has nothing to read;
        // its polling settles the payment.
        if (checkout is null)
        {
            _logger.LogInformation(
                "A Lemon Squeezy order was recorded for a payment whose checkout is no " +
                "longer remembered, so the host is not asked to read it and its polling " +
                "settles it");

            return;
        }

        await payments.RequestOrderReadAsync(checkout, ct).ConfigureAwait(false);
    }

    private static PluginReply Text(HttpStatusCode status, string body) => PluginReply.Raw(
        (int)status, System.Text.Encoding.UTF8.GetBytes(body), TextPlain);

    /// <summary>
    /// Header names match case-insensitively, and the first matching entry decides. A header with
    /// zero or several values yields null, the same as an absent header.
    /// </summary>
    private static string? SingleHeader(PluginCall call, string name)
    {
        foreach (var (header, values) in call.Headers)
        {
            if (!string.Equals(header, name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return values.Count == 1 ? values[0] : null;
        }

        return null;
    }

    /// <summary>
    /// Every test must hold. The delivery's test flag is compared with the one the configured mode
    /// implies, so a test delivery is refused by a live setup and the reverse.
    /// </summary>
    private static bool IsOrderOf(
        LemonSqueezyWebhookDelivery delivery, string orderId, LemonSqueezyEnvironment environment)
    {
        // Only the orders resource is acted on, keyed in the store's numeric id space, in the
        // store and in the test mode the plugin is configured for.
        return delivery.DataType == OrdersType
               && LemonSqueezyIdentifiers.ReadNumber(orderId) is not null
               && delivery.StoreId == environment.StoreId
               && delivery.TestMode == LemonSqueezyModes.TestFlag(environment.Mode);
    }

    private async Task<bool> ApplyAsync(
        LemonSqueezyWebhookEvent name,
        LemonSqueezyOrderStatus status,
        string orderNumber,
        string orderId,
        CancellationToken ct)
    {
        // A failed or fraudulent order records nothing and asks nothing of the host.
        if (status is LemonSqueezyOrderStatus.Failed or LemonSqueezyOrderStatus.Fraudulent)
        {
            return false;
        }

        switch (name)
        {
            case LemonSqueezyWebhookEvent.OrderCreated:
                {
                    var outcome = await _orders.RecordAsync(
                        orderNumber, orderId, true, ct).ConfigureAwait(false);

                    // An earlier delivery had recorded another order for the same checkout,
                    // and the record now names the delivered one.
                    if (outcome == LemonSqueezyRecordOutcome.Replaced)
                    {
                        _logger.LogInformation(
                            "A Lemon Squeezy order {OrderId} replaced the order an earlier " +
                            "delivery recorded for the same checkout", orderId);
                    }

                    // AlreadyRecorded and KeptOther return false. A redelivered order, or one
                    // whose checkout keeps another order, therefore does not ask the host to read
                    // again.
                    return outcome is LemonSqueezyRecordOutcome.Recorded
                           or LemonSqueezyRecordOutcome.Replaced;
                }

            case LemonSqueezyWebhookEvent.OrderRefunded:
                // A refund is recorded but asks nothing of the host.
                await _orders.RecordAsync(orderNumber, orderId, false, ct).ConfigureAwait(false);
                return false;

            default:

                // Unreachable from HandleAsync, which acknowledges Unknown first. A new event
                // member left out here throws instead of being silently acknowledged.
                throw new ArgumentOutOfRangeException(
                    nameof(name), name, "Not an event the plugin acts on.");
        }
    }
}
