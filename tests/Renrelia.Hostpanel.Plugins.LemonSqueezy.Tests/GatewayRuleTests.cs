/*
 * Tests the Lemon Squeezy payment gateway's rules through a shared Harness: refused payments,
 * checkout reuse, status mapping, refunds, webhook deliveries, store limits, and how the API
 * client classifies failed answers. Each test builds a fresh Harness. Its Gateway runs the code
 * under test, while its LemonSqueezy fake, Store, Reads and PostAsync let the test play the
 * provider and inspect what the gateway kept and asked for. Webhook tests first pay a checkout
 * through the fake to get a real delivery body, then edit and re-sign it. ApiClientTests skip the
 * Harness and feed LemonSqueezyApiClient canned responses from a stub HttpMessageHandler.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Exceptions;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Exceptions.Enums;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Http;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Tests;

public sealed class PaymentRuleTests
{
    /// <summary>
    /// Short alias so the many gateway calls read as "..., None)".
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task APaymentIsRefusedBeforeLemonSqueezyIsAsked()
    {
        var harness = new Harness();
        // Builds one order of 1500 minor units under INV-1; a test changes only the return URL or
        // currency it is probing, so each refusal has a single cause.
        PaymentInstruction Order(string returnUrl = "https://panel.example.com/return", string? currency = null) =>
            new() { OrderNumber = "INV-1", AmountMinor = 1500, ReturnUrl = returnUrl, Currency = currency };

        // A plain http return URL is refused with ArgumentException before any checkout is made.
        await Assert.ThrowsAsync<ArgumentException>(() => harness.Gateway.CreatePaymentAsync(Order("http://panel.example.com/return"), None));
        // 2147483648 is int.MaxValue + 1, the smallest amount that no longer fits an int, and it
        // is refused as out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => harness.PayAsync(amountMinor: 2147483648L));
        // "978" differs from the numeric code of the harness's configured currency, so the gateway
        // rejects it as UnsupportedCurrency instead of charging in another currency.
        var currency = await Assert.ThrowsAsync<LemonSqueezyRejectedException>(() => harness.Gateway.CreatePaymentAsync(Order(currency: "978"), None));
        // A whitespace-only secret counts as missing, just like an absent one.
        var secretless = new Harness(new() { [Harness.PluginSection + "webhook_secret"] = " " });
        var missing = await Assert.ThrowsAsync<LemonSqueezyRejectedException>(() => secretless.PayAsync());

        Assert.Equal(LemonSqueezyRejection.UnsupportedCurrency, currency.Rejection);
        Assert.Equal((LemonSqueezyRejection.SettingMissing, "webhook_secret"), (missing.Rejection, missing.Setting));
        // Nothing was written to the store by any of the refused requests above.
        Assert.Empty(await harness.Store.ListKeysAsync("", 10, None));
    }

    [Fact]
    public async Task APaidOrderGetsANewCheckoutAndAnotherAmountToo()
    {
        var harness = new Harness();
        // First checkout for INV-1 at the default 1500.
        var first = await harness.PayAsync();

        // Same order number at 1600 must not reuse the 1500 checkout; paying that one then forces
        // yet another checkout for the same 1600.
        var otherAmount = await harness.PayAsync(amountMinor: 1600);
        await harness.BuyAsync(otherAmount.GatewayOrderId);
        var afterPaying = await harness.PayAsync(amountMinor: 1600);

        Assert.NotEqual(first.GatewayOrderId, otherAmount.GatewayOrderId);
        Assert.NotEqual(otherAmount.GatewayOrderId, afterPaying.GatewayOrderId);
    }

    [Fact]
    public async Task StatusFollowsWhatTheOrderBecame()
    {
        var harness = new Harness();
        var session = await harness.PayAsync();
        // BuyAsync completes the checkout, so the refunds below act on a paid order.
        await harness.BuyAsync(session.GatewayOrderId);
        var refund = new RefundInstruction { GatewayOrderId = session.GatewayOrderId, RefundId = "R1", AmountMinor = 500 };

        await harness.Gateway.RefundAsync(refund, None);
        var partial = await harness.Gateway.GetStatusAsync(session.GatewayOrderId, None);
        // R2 refunds the remaining 1000 on top of the 500 already refunded, bringing the total to
        // the full 1500.
        await harness.Gateway.RefundAsync(refund with { RefundId = "R2", AmountMinor = 1000, AlreadyRefundedMinor = 500 }, None);
        var refunded = await harness.Gateway.GetStatusAsync(session.GatewayOrderId, None);
        var unknown = await harness.Gateway.GetStatusAsync("not-a-checkout", None);
        // A well-formed id the fake has never issued is treated the same as a malformed one.
        var foreign = await harness.Gateway.GetStatusAsync(Guid.NewGuid().ToString(), None);

        // After 500 of 1500 the order stays Pending with no transaction id and a PartialRefund
        // provider status; once the full amount is refunded it reads Declined/Refunded.
        Assert.Equal((GatewayPaymentState.Pending, "PartialRefund", null), (partial.State, partial.ProviderStatus, partial.TransactionId));
        Assert.Equal((GatewayPaymentState.Declined, "Refunded"), (refunded.State, refunded.ProviderStatus));
        Assert.Equal((GatewayPaymentState.Unknown, "NotFound"), (unknown.State, unknown.ProviderStatus));
        Assert.Equal(unknown, foreign);
    }

    [Fact]
    public async Task ARefundNeedsAPaidOrderAndKeepsItsAmount()
    {
        var harness = new Harness();
        var session = await harness.PayAsync();
        var refund = new RefundInstruction { GatewayOrderId = session.GatewayOrderId, RefundId = "R1", AmountMinor = 500 };

        // The checkout exists but was never bought, so there is no order to refund yet.
        var unpaid = await Assert.ThrowsAsync<LemonSqueezyRejectedException>(() => harness.Gateway.RefundAsync(refund, None));
        var unknown = await Assert.ThrowsAsync<LemonSqueezyRejectedException>(
            () => harness.Gateway.RefundAsync(refund with { GatewayOrderId = Guid.NewGuid().ToString() }, None));
        await harness.BuyAsync(session.GatewayOrderId);
        // Records R1 at 500, which the next two calls contradict.
        await harness.Gateway.RefundAsync(refund, None);
        // R1 was recorded at 500, so sending R1 again at 600 is refused as RefundChanged.
        var changed = await Assert.ThrowsAsync<LemonSqueezyRejectedException>(
            () => harness.Gateway.RefundAsync(refund with { AmountMinor = 600, AlreadyRefundedMinor = 500 }, None));
        // Same R1 and amount, but the panel now says 500 is already refunded; the gateway refuses
        // with RefundOutcomeUnclear rather than repeating or confirming the refund.
        var unclear = await Assert.ThrowsAsync<LemonSqueezyRejectedException>(
            () => harness.Gateway.RefundAsync(refund with { AlreadyRefundedMinor = 500 }, None));

        Assert.Equal(LemonSqueezyRejection.OrderNotRecorded, unpaid.Rejection);
        Assert.Equal(LemonSqueezyRejection.CheckoutUnknown, unknown.Rejection);
        Assert.Equal(LemonSqueezyRejection.RefundChanged, changed.Rejection);
        Assert.Equal(LemonSqueezyRejection.RefundOutcomeUnclear, unclear.Rejection);
    }
}

public sealed class WebhookRuleTests
{
    /// <summary>
    /// Must match the secret the harness checks signatures against, since deliveries signed with it
    /// are accepted.
    /// </summary>
    private const string Secret = "example-signing-secret";

    /// <summary>
    /// Pays a fresh checkout through the fake and returns the single webhook delivery it produced
    /// as an editable JSON tree.
    /// </summary>
    private static async Task<(Harness Harness, string CheckoutId, JsonNode Body)> PaidAsync()
    {
        var harness = new Harness();
        var session = await harness.PayAsync();
        harness.LemonSqueezy.Pay(session.GatewayOrderId);
        var delivery = Assert.Single(harness.LemonSqueezy.TakeDeliveries());
        return (harness, session.GatewayOrderId, JsonNode.Parse(delivery.Body)!);
    }

    /// <summary>
    /// Signs the exact serialized bytes that are posted, so a test can edit the body and still send
    /// a valid signature.
    /// </summary>
    private static Task<PluginReply> PostSignedAsync(Harness harness, JsonNode body) =>
        harness.PostAsync(body.ToJsonString(), LemonSqueezyWebhookSignature.Compute(Encoding.UTF8.GetBytes(body.ToJsonString()), Secret));

    [Fact]
    public async Task AnotherRouteIsNotFound()
    {
        var harness = new Harness();
        // A GET to /webhook is not a route the gateway serves.
        var call = new PluginCall(PluginArea.Payment, PluginRouteMethod.Get, "/webhook", new Dictionary<string, IReadOnlyList<string>>(), default, harness);

        Assert.Equal(404, (await harness.Gateway.HandleAsync(call, CancellationToken.None)).Status);
    }

    [Fact]
    public async Task ARedeliveredOrUnknownEventIsAcknowledgedWithoutAnotherRead()
    {
        var (harness, checkoutId, body) = await PaidAsync();

        // The first post is read once; the redelivery and the renamed event are both answered 200
        // without adding to Reads.
        await PostSignedAsync(harness, body);
        var again = await PostSignedAsync(harness, body);
        body["meta"]!["event_name"] = "subscription_created";
        var unknown = await PostSignedAsync(harness, body);

        Assert.Equal((200, 200), (again.Status, unknown.Status));
        Assert.Equal([checkoutId], harness.Reads);
    }

    [Theory]
    [InlineData("test_mode", false)]
    [InlineData("store_id", 999)]
    public async Task AnOrderOfAnotherModeOrStoreIsRefused(string attribute, object value)
    {
        var (harness, _, body) = await PaidAsync();
        // Clears meta's test_mode as well, and the theory then sets one order attribute to a value
        // that does not match the harness: live mode, or store 999.
        body["meta"]!["test_mode"] = null;
        body["data"]!["attributes"]![attribute] = JsonValue.Create(value);

        Assert.Equal(400, (await PostSignedAsync(harness, body)).Status);
        // The refusal comes before the panel is asked to read the checkout.
        Assert.Empty(harness.Reads);
    }

    [Fact]
    public async Task AFailedOrderIsAcknowledgedButNotRecorded()
    {
        var (harness, checkoutId, body) = await PaidAsync();
        // A failed order is acknowledged so it is not redelivered, but the checkout still reads
        // AwaitingOrder.
        body["data"]!["attributes"]!["status"] = "failed";

        Assert.Equal(200, (await PostSignedAsync(harness, body)).Status);
        Assert.Empty(harness.Reads);
        Assert.Equal("AwaitingOrder", (await harness.Gateway.GetStatusAsync(checkoutId, CancellationToken.None)).ProviderStatus);
    }

    [Fact]
    public async Task WithoutASecretOrWithAnOversizedBodyTheDeliveryIsRefused()
    {
        var (harness, _, body) = await PaidAsync();
        // With no secret set at all, the webhook refuses every delivery, whatever its signature.
        var unconfigured = new Harness(new() { [Harness.PluginSection + "webhook_secret"] = null });
        // 262,144 padding characters alone push the signed body past what the webhook accepts.
        body["meta"]!["padding"] = new string(' ', 262_144);

        var refused = await unconfigured.PostAsync("{}", LemonSqueezyWebhookSignature.Compute("{}"u8, Secret));
        var oversized = await PostSignedAsync(harness, body);

        // The two refusals carry different texts, so a missing secret can be told apart from a bad
        // delivery.
        Assert.Equal((400, "Webhook is not configured"), (refused.Status, Encoding.UTF8.GetString(refused.Body)));
        Assert.Equal((400, "Invalid webhook"), (oversized.Status, Encoding.UTF8.GetString(oversized.Body)));
    }
}

public sealed class StoreUseTests
{
    /// <summary>
    /// Writes count keys with a one-day lifetime to fill the store up to a chosen size.
    /// </summary>
    private static async Task FillAsync(IPluginStoreAdvanced store, Func<int, string> key, int count)
    {
        for (var i = 0; i < count; i++)
        {
            await store.SetAsync(key(i), "1", TimeSpan.FromDays(1), CancellationToken.None);
        }
    }

    [Fact]
    public async Task AFullStoreStillHandsOutTheCheckoutButAnswersTheWebhook503()
    {
        var harness = new Harness();
        // The store is filled to PluginStoreLimits.MaxKeys with keys that are not the gateway's.
        await FillAsync(harness.Store, i => "other:" + i, PluginStoreLimits.MaxKeys);

        var session = await harness.PayAsync();
        // PayAsync still returns a checkout; only the webhook, which needs to write, answers 503.
        var reply = Assert.Single(await harness.BuyAsync(session.GatewayOrderId));

        Assert.Equal(503, reply.Status);
    }

    [Fact]
    public async Task EightHundredKeysAreReportedDegraded()
    {
        var harness = new Harness();
        // 799 order links stay Healthy; one refund journal key brings the count to 800 and turns
        // the report Degraded, so both kinds of keys count toward the same total.
        await FillAsync(harness.Store, i => LemonSqueezyOrderLink.StoreKey("INV-" + i), 799);
        var healthy = await harness.Gateway.GetStatusAsync(CancellationToken.None);
        await FillAsync(harness.Store, _ => LemonSqueezyRefundJournals.Key("1"), 1);

        var report = await harness.Gateway.GetStatusAsync(CancellationToken.None);

        Assert.Equal(PluginHealth.Healthy, healthy.Health);
        Assert.Equal(PluginHealth.Degraded, report.Health);
        Assert.Contains("holds 800 of the 1000 keys", report.Detail);
    }
}

public sealed class ApiClientTests
{
    /// <summary>
    /// Returns the given status with a JSON:API error body, and moves the request URI to host so
    /// the client sees the answer as coming from there.
    /// </summary>
    private sealed class Answering(HttpStatusCode status, string host = LemonSqueezyHosts.ApiHost) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status)
            {
                RequestMessage = new HttpRequestMessage(request.Method, new UriBuilder(request.RequestUri!) { Host = host }.Uri),
                Content = new StringContent("{\"errors\":[{\"title\":\"Teapot\\n\",\"source\":{\"pointer\":\"/data/attributes/amount\"}}]}"),
            });
    }

    private static LemonSqueezyApiClient Client(HttpMessageHandler handler) =>
        new(new HttpClient(handler), "test-key-0123456789", NullLogger.Instance, new PluginHttp(TimeProvider.System));

    [Theory]
    [InlineData(HttpStatusCode.UnprocessableEntity, "Refused", true)]
    [InlineData(HttpStatusCode.NotFound, "NotFound", true)]
    [InlineData(HttpStatusCode.Unauthorized, "Unauthorized", true)]
    [InlineData(HttpStatusCode.TooManyRequests, "RateLimited", false)]
    [InlineData(HttpStatusCode.BadGateway, "ServerError", false)]
    [InlineData(HttpStatusCode.Conflict, "UnexpectedStatus", false)]
    public async Task AFailedRefundIsClassifiedByItsStatus(HttpStatusCode status, string kind, bool provesNoEffect)
    {
        var failure = await Assert.ThrowsAsync<LemonSqueezyApiException>(
            () => Client(new Answering(status)).RefundOrderAsync("1", 100, CancellationToken.None));

        Assert.Equal((kind, provesNoEffect, status), (failure.Kind.ToString(), failure.ProvesNoEffect, failure.HttpStatus));
        Assert.Equal((null, "/data/attributes/amount"), (failure.Title, failure.Pointer));
    }

    [Fact]
    public async Task AReadOfSomethingMissingIsNullButAnAnswerFromAnotherHostIsRefused()
    {
        // A 404 on a read means absent and returns null rather than throwing.
        Assert.Null(await Client(new Answering(HttpStatusCode.NotFound)).GetOrderAsync("1", CancellationToken.None));

        var redirected = await Assert.ThrowsAsync<LemonSqueezyApiException>(
            () => Client(new Answering(HttpStatusCode.OK, "evil.example")).GetOrderAsync("1", CancellationToken.None));

        Assert.Equal(LemonSqueezyFailureKind.RedirectedAway, redirected.Kind);
    }

    [Fact]
    public async Task AnAnswerOfAnotherTypeIsUnreadable()
    {
        var harness = new Harness();
        var session = await harness.PayAsync();
        var orderId = harness.LemonSqueezy.Pay(session.GatewayOrderId);

        var order = await harness.Api().GetOrderAsync(orderId, CancellationToken.None);
        // A 200 carrying an error document instead of a store resource is Unreadable.
        var refused = await Assert.ThrowsAsync<LemonSqueezyApiException>(() => Client(new Answering(HttpStatusCode.OK)).GetStoreAsync("1", CancellationToken.None));

        Assert.Equal((1500L, "USD", "paid"), (order!.InvoiceAmountMinor, order.Currency, order.Status));
        Assert.Equal(LemonSqueezyFailureKind.Unreadable, refused.Kind);
    }
}
