/*
 * Runs each gateway job once against the Harness and its Lemon Squeezy fake: creating a checkout,
 * reading payment status, expiry, refunding, accepting a signed webhook, the currency code, and
 * the connection report. Tests start from PayAsync and, where they need a paid order, BuyAsync or
 * the fake's Pay. They then check the gateway's answer against what the fake recorded through
 * harness.Api(), harness.Reads or the fake's deliveries. Settings are overridden per test by
 * passing configuration keys to the Harness.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Application;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Tests;

/// <summary>One test a job, through the gateway as the example joins it.</summary>
public sealed class JobTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Builds refund R1; a test overrides RefundId with "with" when it needs a second refund.
    /// </summary>
    private static RefundInstruction Refund(string checkoutId, string? transaction, long amount, long already = 0) => new()
    {
        GatewayOrderId = checkoutId,
        TransactionId = transaction,
        RefundId = "R1",
        AmountMinor = amount,
        AlreadyRefundedMinor = already,
    };

    [Fact]
    public async Task CreatePaymentMakesTheOrdersCheckoutAndOffersItAgainWhileUnpaid()
    {
        var harness = new Harness();

        var session = await harness.PayAsync("INV-1", 1500);
        var checkout = await harness.Api().GetCheckoutAsync(session.GatewayOrderId, None);

        Assert.Equal(checkout!.Url, session.RedirectUrl);
        // The checkout carries the order's amount as a custom price, its order number and the
        // configured store.
        Assert.Equal((1500L, "INV-1", 101L), (checkout.CustomPriceMinor, checkout.OrderNumber, checkout.StoreId));
        // Asking again for the same unpaid order and amount returns the identical session instead
        // of a new checkout.
        Assert.Equal(session, await harness.PayAsync("INV-1", 1500));
    }

    [Fact]
    public async Task StatusIsPendingUntilPaidThenPaidWithTheOrder()
    {
        var harness = new Harness();
        var session = await harness.PayAsync();

        var before = await harness.Gateway.GetStatusAsync(session.GatewayOrderId, None);
        await harness.BuyAsync(session.GatewayOrderId);
        var after = await harness.Gateway.GetStatusAsync(session.GatewayOrderId, None);

        Assert.Equal((GatewayPaymentState.Pending, "AwaitingOrder"), (before.State, before.ProviderStatus));
        // Once paid, the transaction id is Lemon Squeezy order "1" and the amount and currency
        // (840, the ISO 4217 numeric code for USD) come from that order.
        Assert.Equal(new GatewayPaymentStatus(GatewayPaymentState.Paid, "1", "Paid", 1500, "840"), after);
    }

    [Fact]
    public async Task StatusOfACheckoutLeftUnpaidPastItsExpiryIsDeclined()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var harness = new Harness(time: time);
        var session = await harness.PayAsync();

        // Moving the clock one hour past CheckoutLifetime makes the unpaid checkout read
        // Declined/Expired.
        time.Advance(LemonSqueezyPaymentGateway.CheckoutLifetime + TimeSpan.FromHours(1));
        var status = await harness.Gateway.GetStatusAsync(session.GatewayOrderId, None);

        Assert.Equal((GatewayPaymentState.Declined, "Expired"), (status.State, status.ProviderStatus));
    }

    [Fact]
    public async Task RefundIsMadeOnceAndNeverPastWhatIsLeft()
    {
        var harness = new Harness();
        var session = await harness.PayAsync();
        await harness.BuyAsync(session.GatewayOrderId);
        var transaction = (await harness.Gateway.GetStatusAsync(session.GatewayOrderId, None)).TransactionId;

        var first = await harness.Gateway.RefundAsync(Refund(session.GatewayOrderId, transaction, 500), None);
        // Drains the delivery from the first refund so the assertion below sees only what the
        // repeat produced.
        harness.LemonSqueezy.TakeDeliveries();
        var repeat = await harness.Gateway.RefundAsync(Refund(session.GatewayOrderId, transaction, 500), None);
        // R2 asks for 1001 with 500 already refunded: 500 + 1001 = 1501 is more than the 1500
        // paid.
        var tooMuch = await Assert.ThrowsAsync<LemonSqueezyRejectedException>(
            () => harness.Gateway.RefundAsync(Refund(session.GatewayOrderId, null, 1001, 500) with { RefundId = "R2" }, None));

        // The reference is built from order 1 and amount 500, and the repeat returns it without a
        // second refund, so the order shows 500 refunded, not 1000.
        Assert.Equal("lsq-refund-1-500", first);
        Assert.Equal(first, repeat);
        Assert.Empty(harness.LemonSqueezy.TakeDeliveries());
        Assert.Equal(500, (await harness.Api().GetOrderAsync("1", None))!.RefundedMinor);
        Assert.Equal(LemonSqueezyRejection.RefundExceedsOrder, tooMuch.Rejection);
    }

    [Fact]
    public async Task WebhookTakesASignedOrderAndAsksThePanelToReadItButRefusesAWrongSignature()
    {
        var harness = new Harness();
        var session = await harness.PayAsync();
        harness.LemonSqueezy.Pay(session.GatewayOrderId);
        var delivery = Assert.Single(harness.LemonSqueezy.TakeDeliveries());

        // The signature covers "{}" rather than the delivery body, so it does not match.
        var forged = await harness.PostAsync(delivery.Body, LemonSqueezyWebhookSignature.Compute("{}"u8, "example-signing-secret"));
        var signed = await harness.PostAsync(delivery.Body, delivery.Signature);

        Assert.Equal(400, forged.Status);
        Assert.Equal(200, signed.Status);
        Assert.Equal([session.GatewayOrderId], harness.Reads);
    }

    [Fact]
    public void CurrencyCodeIsTheConfiguredCurrencysNumericCode()
    {
        Assert.Equal("840", new Harness().Gateway.CurrencyCode);
        // Setting currency to EUR yields 978.
        Assert.Equal("978", new Harness(new() { [Harness.PluginSection + "currency"] = "EUR" }).Gateway.CurrencyCode);
    }

    [Fact]
    public async Task ConnectionStatusReportsHealthyAnotherCurrencyAndAMissingSetting()
    {
        var healthy = await new Harness().Gateway.GetStatusAsync(None);
        // Sets the fake store's currency to EUR, which no longer matches the plugin's default USD,
        // so the report is Unavailable.
        var euro = await new Harness(new() { ["LemonSqueezy:Stores:0:Currency"] = "EUR" }).Gateway.GetStatusAsync(None);
        var missing = await new Harness(new() { [Harness.PluginSection + "webhook_secret"] = null }).Gateway.GetStatusAsync(None);

        Assert.Equal(PluginHealth.Healthy, healthy.Health);
        Assert.Contains("accepted the API key, the store and the variant", healthy.Detail);
        Assert.Equal(PluginHealth.Unavailable, euro.Health);
        Assert.Equal((PluginHealth.Error, "Lemon Squeezy refused: SettingMissing (webhook_secret)."), (missing.Health, missing.Detail));
    }
}
