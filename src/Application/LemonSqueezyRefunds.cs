using Renrelia.Hostpanel.Plugins.LemonSqueezy.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;
using Microsoft.Extensions.Logging;
using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Application;

/// <summary>
/// Refunds paid Lemon Squeezy orders, found through the transaction or the checkout the host stored.
/// Each refund is journalled before it is sent, so one whose outcome is unclear is never sent twice.
/// </summary>
internal sealed class LemonSqueezyRefunds
{
    private readonly ILemonSqueezyApi _api;
    private readonly LemonSqueezyOrderLocator _locator;
    private readonly LemonSqueezyOrderStore _orders;
    private readonly LemonSqueezyEnvironment _environment;
    private readonly ILogger _logger;

    public LemonSqueezyRefunds(
        ILemonSqueezyApi api,
        LemonSqueezyOrderLocator locator,
        LemonSqueezyOrderStore orders,
        LemonSqueezyEnvironment environment,
        ILogger logger)
    {
        _api = api;
        _locator = locator;
        _orders = orders;
        _environment = environment;
        _logger = logger;
    }

    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        // The order's id first, from the transaction when it holds one, otherwise through the
        // checkout; then the order itself.
        (string orderId, string? knownOrderNumber) = await OrderIdOfAsync(instruction, ct);
        // An order the service does not know is refused before any journal is read or written.
        LemonSqueezyOrder order = await _api.GetOrderAsync(orderId, ct)
            ?? throw new LemonSqueezyRejectedException(LemonSqueezyRejection.OrderUnknown);
        (long total, long alreadyRefunded) = RequireRefundable(order, orderId);

        // The refunded total the order should show once this refund is made is the host's earlier
        // refunds plus this one, e.g. 300 + 200 = 500. The same instruction always yields the same
        // total, and so the same reference.
        long expectedTotal = instruction.AlreadyRefundedMinor + instruction.AmountMinor;
        // This reference is returned both when the refund is found already made and when it is
        // sent, so a repeat answers with the first one's reference.
        string reference = LemonSqueezyRefundReferences.For(orderId, expectedTotal);
        LemonSqueezyRefundStart? journal = await FindJournalAsync(
            instruction, orderId, knownOrderNumber, ct);

        // Only a journal under this refund's own key is this refund's; the same key with another
        // amount is a changed refund and is refused.
        LemonSqueezyRefundStart? own = journal is not null
                                   && journal.RefundKey == LemonSqueezyRefundJournals.RefundKey(instruction.RefundId)
            ? journal : null;
        if (own is not null && own.AmountMinor != instruction.AmountMinor)
            throw new LemonSqueezyRejectedException(LemonSqueezyRejection.RefundChanged);

        // When the order already shows at least the total this refund would bring it to, the
        // refund counts as made and nothing is sent.
        if (alreadyRefunded >= expectedTotal)
        {
            // own is set only when this refund's own journal was found. That tells a repeat of the
            // plugin's refund from one made elsewhere.
            LogRepeat(orderId, alreadyRefunded, instruction.RefundId, own is not null);
            return reference;
        }

        // A journal of this refund that the order does not show means it may have been made, so it
        // is not sent again.
        if (own is not null)
        {
            _logger.LogWarning(
                "Lemon Squeezy order {OrderId} does not show refund {RefundId}, which was started earlier and may have been made, so it is not sent again",
                orderId, instruction.RefundId);
            throw new LemonSqueezyRejectedException(LemonSqueezyRejection.RefundOutcomeUnclear);
        }
        // Another refund's journal whose total the order does not show yet may still be in flight:
        // nothing is sent over it.
        if (journal is not null && alreadyRefunded < journal.ExpectedTotalMinor)
        {
            _logger.LogWarning(
                "Lemon Squeezy order {OrderId} holds the journal of another refund that may have been made, so refund {RefundId} is not sent",
                orderId, instruction.RefundId);
            throw new LemonSqueezyRejectedException(LemonSqueezyRejection.RefundOutcomeUnclear);
        }

        // Both limits apply: the new total must fit within the order, and this amount within what
        // the order has left. With a total of 1000 and 700 refunded on the order, 400 is refused
        // even when the host counts only 500 as refunded before: 500 + 400 = 900 fits, but 400 >
        // 300 does not.
        if (expectedTotal > total || instruction.AmountMinor > total - alreadyRefunded)
            throw new LemonSqueezyRejectedException(LemonSqueezyRejection.RefundExceedsOrder);

        // Journalled before it is sent, so a crash or a timeout leaves a record of the refund.
        await _orders.StartRefundAsync(orderId, instruction.RefundId, instruction.AmountMinor, expectedTotal, ct);

        // Only a failure that proves no effect clears the journal. Any other failure leaves it, so
        // a retry of this refund is refused as unclear until the order shows it.
        LemonSqueezyOrder refunded = await SendAsync(orderId, instruction, ct);

        // The answer has to be this order and show at least this refund on top of what was refunded
        // before.
        if (!refunded.IsFor(orderId) || refunded.RefundedMinor is not { } nowRefunded
            || nowRefunded < alreadyRefunded + instruction.AmountMinor)
        {
            // The journal stays in place here too, so this refund is not sent again while its
            // result is unconfirmed.
            _logger.LogWarning(
                "Lemon Squeezy order {OrderId} did not confirm the refund", orderId);
            throw new LemonSqueezyRejectedException(LemonSqueezyRejection.RefundNotConfirmed);
        }

        _logger.LogInformation(
            "Lemon Squeezy order {OrderId} refunded {Amount} for refund {RefundId}",
            orderId, instruction.AmountMinor, instruction.RefundId);
        return reference;
    }

    /// <summary>
    /// The order's id, taken from the transaction when it reads as one, otherwise from the record of
    /// the checkout, together with the order's number known from that checkout.
    /// </summary>
    private async Task<(string OrderId, string? KnownOrderNumber)> OrderIdOfAsync(
        RefundInstruction instruction, CancellationToken ct)
    {
        // Only a transaction that reads as a number is taken as the order's id; any other goes
        // through the checkout. No order number is known on this path, so the journal search reads
        // the checkout for one.
        if (instruction.TransactionId is { } transaction
            && LemonSqueezyIdentifiers.ReadNumber(transaction) is not null)
        {
            return (transaction, null);
        }

        LemonSqueezyLocation location = await _locator.FindAsync(instruction.GatewayOrderId, ct);
        switch (location.Kind)
        {
            case LemonSqueezyLocationKind.Unknown:
                throw new LemonSqueezyRejectedException(LemonSqueezyRejection.CheckoutUnknown);
            case LemonSqueezyLocationKind.Mismatch:
                throw new LemonSqueezyRejectedException(LemonSqueezyRejection.AnswerForAnotherResource);
            case LemonSqueezyLocationKind.Located:
                // A located checkout with no order recorded has nothing to refund yet.
                return location.Order?.OrderId is { } orderId
                    ? (orderId, location.OrderNumber)
                    : throw new LemonSqueezyRejectedException(LemonSqueezyRejection.OrderNotRecorded);
            default:
                // A kind not handled above is a programming error, not a rejection.
                throw new ArgumentOutOfRangeException(
                    nameof(location), location.Kind, "Unknown location kind.");
        }
    }

    /// <summary>
    /// The journal of a refund of this order: by the order's id, then by the order's number, where a
    /// refund made before the journal kept the order's id holds its line.
    /// </summary>
    private async Task<LemonSqueezyRefundStart?> FindJournalAsync(
        RefundInstruction instruction, string orderId, string? knownOrderNumber, CancellationToken ct)
    {
        LemonSqueezyRefundStart? journal = await _orders.FindRefundAsync(orderId, ct);
        if (journal is not null)
            return journal;

        // The number is already known when the order was found through the checkout; otherwise the
        // checkout is read for it. Without a number an earlier journal cannot be ruled out, so
        // nothing is sent.
        string? number = knownOrderNumber
            ?? (await _locator.FindAsync(instruction.GatewayOrderId, ct)).OrderNumber;
        if (number is null)
        {
            _logger.LogWarning(
                "Lemon Squeezy order {OrderId} has no refund journal under its id and the checkout could not be read for an earlier one, so refund {RefundId} is not sent",
                orderId, instruction.RefundId);
            throw new LemonSqueezyRejectedException(LemonSqueezyRejection.RefundOutcomeUnclear);
        }
        return await _orders.FindLegacyRefundAsync(orderId, number, ct);
    }

    /// <summary>
    /// Sends the refund. A call that proves it had no effect clears the journal; any other failure
    /// leaves it in place, because what that call changed is unknown.
    /// </summary>
    private async Task<LemonSqueezyOrder> SendAsync(
        string orderId, RefundInstruction instruction, CancellationToken ct)
    {
        // Any exception other than a call exception proving no effect passes straight through, and
        // the journal is kept.
        try
        {
            return await _api.RefundOrderAsync(orderId, instruction.AmountMinor, ct);
        }
        catch (LemonSqueezyCallException exception) when (exception.ProvesNoEffect)
        {
            _logger.LogWarning(
                "Lemon Squeezy refused refund {RefundId} of order {OrderId}, so it was not made",
                instruction.RefundId, orderId);
            // The journal is cleared before rethrowing, so a later retry of this refund is not
            // refused as unclear.
            await _orders.ClearRefundAsync(orderId, ct);
            // throw; keeps the service's refusal and its stack trace for the caller.
            throw;
        }
    }

    private void LogRepeat(string orderId, long alreadyRefunded, string refundId, bool sentByThePlugin)
    {
        if (sentByThePlugin)
        {
            _logger.LogInformation(
                "Lemon Squeezy order {OrderId} has already refunded {Refunded}, so refund {RefundId} is a repeat and nothing is sent",
                orderId, alreadyRefunded, refundId);
        }
        else
        {
            _logger.LogWarning(
                "Lemon Squeezy order {OrderId} has already refunded {Refunded}, which covers refund {RefundId}, but this plugin has no record of sending it; it may have been made in the Lemon Squeezy dashboard, so it is taken as made and nothing is sent",
                orderId, alreadyRefunded, refundId);
        }
    }

    /// <summary>
    /// Checks that the order is this store's, in this mode, paid or refunded, and in this plugin's
    /// currency, and returns its total and what it has already refunded.
    /// </summary>
    private (long Total, long AlreadyRefunded) RequireRefundable(LemonSqueezyOrder order, string orderId)
    {
        // The answer must be the order asked for, of this store and of this mode; anything else is
        // refused as another resource's.
        bool answersForThisStore = order.IsFor(orderId)
                                   && order.StoreId == _environment.StoreId
                                   && order.TestMode == LemonSqueezyModes.TestFlag(_environment.Mode);
        if (!answersForThisStore)
            throw new LemonSqueezyRejectedException(LemonSqueezyRejection.AnswerForAnotherResource);

        switch (LemonSqueezyStatusWords.Order(order.Status))
        {
            // Refunded passes too. A fully refunded order is then caught as a repeat or as
            // exceeding the order.
            case LemonSqueezyOrderStatus.Paid or LemonSqueezyOrderStatus.PartialRefund or LemonSqueezyOrderStatus.Refunded:
                break;
            default:
                throw new LemonSqueezyRejectedException(LemonSqueezyRejection.OrderNotPaid);
        }

        if (!string.Equals(order.Currency, _environment.Currency.Alpha, StringComparison.Ordinal))
            throw new LemonSqueezyRejectedException(LemonSqueezyRejection.UnsupportedCurrency);

        // A missing total or refunded amount is refused. The total has to be positive, while
        // nothing refunded yet (zero) is allowed.
        if (order.TotalMinor is not { } total
            || order.RefundedMinor is not { } alreadyRefunded
            || !LemonSqueezyAmounts.IsPositive(total)
            || !LemonSqueezyAmounts.IsNotNegative(alreadyRefunded))
            throw new LemonSqueezyRejectedException(LemonSqueezyRejection.AmountUnreadable);

        return (total, alreadyRefunded);
    }
}
