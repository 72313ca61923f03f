using Renrelia.Hostpanel.Plugins.LemonSqueezy.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;
using Microsoft.Extensions.Logging;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Application;

/// <summary>
/// Reads a checkout's payment state from Lemon Squeezy for the host. A checkout that expired without
/// an order counts as declined, so the cart does not wait on it for good.
/// </summary>
internal sealed class LemonSqueezyStatusReader
{
    /// <summary>
    /// A checkout without an order is declined only this long after it expires. One expiring at
    /// 12:00 UTC stays pending until 13:00 UTC.
    /// </summary>
    public static readonly TimeSpan ExpiryGrace = TimeSpan.FromHours(1);

    private readonly ILemonSqueezyApi _api;
    private readonly LemonSqueezyOrderLocator _locator;
    private readonly LemonSqueezyOrderStore _orders;
    private readonly LemonSqueezyEnvironment _environment;
    private readonly ILogger _logger;
    private readonly TimeProvider _clock;

    public LemonSqueezyStatusReader(
        ILemonSqueezyApi api,
        LemonSqueezyOrderLocator locator,
        LemonSqueezyOrderStore orders,
        LemonSqueezyEnvironment environment,
        ILogger logger,
        TimeProvider clock)
    {
        _api = api;
        _locator = locator;
        _orders = orders;
        _environment = environment;
        _logger = logger;
        _clock = clock;
    }

    public async Task<GatewayPaymentStatus?> ReadAsync(string checkoutId, CancellationToken ct)
    {
        // A checkout unknown to the plugin is not reported at all.
        LemonSqueezyLocation location = await _locator.FindAsync(checkoutId, ct);
        // null tells the host the plugin has no answer for this checkout, which is not the same as
        // pending.
        if (location.Kind == LemonSqueezyLocationKind.Unknown)
            return null;

        // Without the checkout and its order number nothing can be judged yet.
        if (location is not { Checkout: { } checkout, OrderNumber: { } orderNumber })
            return Pending(LemonSqueezyCheckoutState.Unknown);

        // No order yet: the checkout's own expiry decides.
        if (location.Order is not { OrderId: var orderId })
            return WithoutOrder(checkout);

        LemonSqueezyOrder? order = await _api.GetOrderAsync(orderId, ct);
        // An order that cannot be read or does not match is reported pending, never declined, so a
        // cart is not given up on such an answer.
        if (order is null || !order.IsFor(orderId) || order.StoreId != _environment.StoreId)
        {
            _logger.LogWarning(
                "Lemon Squeezy order {OrderId} was asked for but is unknown, or the answer is not that order or is of another store, so it is reported as pending",
                orderId);
            return Pending(LemonSqueezyCheckoutState.Unknown);
        }

        LemonSqueezyOrderStatus status = LemonSqueezyStatusWords.Order(order.Status);
        switch (status)
        {
            case LemonSqueezyOrderStatus.Paid:
                return ReadPaid(order, orderId, checkout);

            // A status word the plugin does not know also counts as pending.
            case LemonSqueezyOrderStatus.Unknown or LemonSqueezyOrderStatus.Pending:
                return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, status.ToString());

            // Paid and partly refunded since: only an order that is wholly paid counts as paid.
            case LemonSqueezyOrderStatus.PartialRefund:
                _logger.LogWarning(
                    "Lemon Squeezy order {OrderId} is partly refunded, so it is reported as pending: only an order that is paid counts as paid",
                    orderId);
                return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, status.ToString());

            // Judged fraudulent: the payment is taken back without a refund from the host, so it is
            // reported as reversed and the order's record is dropped.
            case LemonSqueezyOrderStatus.Fraudulent:
                _logger.LogWarning(
                    "Lemon Squeezy judged order {OrderId} fraudulent, so it is reported as reversed: the payment is taken back without a refund from the host",
                    orderId);
                // The record is dropped by both the order's number and its id.
                await _orders.RemoveAsync(orderNumber, orderId, ct);
                return new GatewayPaymentStatus(
                    GatewayPaymentState.Reversed, null, status.ToString());

            // A final state: the host is told the cart will not be paid and the order's record is
            // dropped.
            case LemonSqueezyOrderStatus.Failed:
                LogDeclined(orderId, status);
                await _orders.RemoveAsync(orderNumber, orderId, ct);
                return new GatewayPaymentStatus(GatewayPaymentState.Declined, null, status.ToString());

            // Refunded: reported as declined, though the host may have credited the order earlier.
            case LemonSqueezyOrderStatus.Refunded:
                // The order's record is kept here, unlike for Failed and Fraudulent.
                LogDeclined(orderId, status);
                return new GatewayPaymentStatus(GatewayPaymentState.Declined, null, status.ToString());

            // A status added to the enum without a case here throws instead of being reported.
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(status), status, "Unknown order status.");
        }
    }

    private void LogDeclined(string orderId, LemonSqueezyOrderStatus status)
    {
        _logger.LogWarning(
            "Lemon Squeezy order {OrderId} ended with status {Status}, so it is reported as declined; the host may have credited it earlier",
            orderId, status);
    }

    /// <summary>
    /// A paid order counts as paid only in this mode, in this plugin's currency and for the amount
    /// the checkout asked for; otherwise it is reported as pending for an admin to judge.
    /// </summary>
    private GatewayPaymentStatus ReadPaid(
        LemonSqueezyOrder order, string orderId, LemonSqueezyCheckout checkout)
    {
        if (order.TestMode != LemonSqueezyModes.TestFlag(_environment.Mode))
            return Doubt(orderId, "is of the other mode");

        if (!string.Equals(order.Currency, _environment.Currency.Alpha, StringComparison.Ordinal))
            return Doubt(orderId, "is in another currency than the one this plugin charges in");

        // The amount before tax must equal the checkout's custom price exactly. A checkout asking
        // 1000 with an order of 999 or 1001 stays pending.
        if (!LemonSqueezyAmounts.IsPositive(order.InvoiceAmountMinor)
            || order.InvoiceAmountMinor != checkout.CustomPriceMinor)
            return Doubt(orderId, "has an amount, tax left out, that is not what the checkout asked for");

        // The order's id as the transaction: what a refund is asked for later.
        return new GatewayPaymentStatus(
            GatewayPaymentState.Paid,
            orderId,
            LemonSqueezyOrderStatus.Paid.ToString(),
            order.InvoiceAmountMinor,
            _environment.Currency.Numeric);
    }

    private GatewayPaymentStatus Doubt(string orderId, string reason)
    {
        _logger.LogWarning(
            "Lemon Squeezy order {OrderId} says it is paid but {Reason}, so it is reported as pending",
            orderId, reason);
        // Pending carries no transaction, so nothing is recorded as paid.
        return Pending(LemonSqueezyCheckoutState.Unknown);
    }

    private static GatewayPaymentStatus Pending(LemonSqueezyCheckoutState state)
    {
        return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, state.ToString());
    }

    private GatewayPaymentStatus WithoutOrder(LemonSqueezyCheckout checkout)
    {
        // A checkout with no expiry stays pending without end. At exactly expiry plus grace it is
        // already declined.
        if (checkout.ExpiresAt is { } expiresAt && _clock.GetUtcNow() >= expiresAt + ExpiryGrace)
            return new GatewayPaymentStatus(
                GatewayPaymentState.Declined, null, LemonSqueezyCheckoutState.Expired.ToString());

        return Pending(LemonSqueezyCheckoutState.AwaitingOrder);
    }
}
