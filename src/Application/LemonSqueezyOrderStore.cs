using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Application;

/// <summary>
/// Remembers, for the host's own orders, the identifier at Lemon Squeezy that pays for each of them.
/// </summary>
/// <remarks>
/// A record lives only while its order is open for payment, at most a month, so the memory of what is paid stays small
/// and bounded. An order paid later is found again from its checkout or its customer reference, since Lemon Squeezy
/// reports an order's number back with it; an order left unpaid until its record ages out is treated as one that was
/// never paid.
///
/// Every operation shapes the host's key, because the Lemon Squeezy identifiers themselves are longer than the host's
/// own limits: a body the host holds for this plugin is read back only when it holds one of those identifiers.
/// </remarks>
internal sealed class LemonSqueezyOrderStore
{
    /// <summary>
    /// How long an order's own record is kept; the most the host's limits allow, and an order's life has to be no more.
    /// </summary>
    public static readonly TimeSpan OrderRetention = PluginStoreLimits.MaxTimeToLive;

    /// <summary>
    /// How long a checkout is remembered against its order, enough for a checkout abandoned on the payer's screen and
    /// for a slight lag between the host and the service.
    /// </summary>
    public static readonly TimeSpan CheckoutRetention = TimeSpan.FromDays(2);

    private readonly IPluginStoreAdvanced _store;

    public LemonSqueezyOrderStore(IPluginStore store)
    {
        // The check runs at construction, so a host whose store cannot expire values fails when
        // the gateway is built, not at the first payment.
        _store = store as IPluginStoreAdvanced
            ?? throw new InvalidOperationException(
                "The host's plugin store cannot expire values. The Lemon Squeezy plugin needs a Hostpanel release that provides the advanced plugin store (0.8.0 or later).");
    }

    /// <summary>
    /// Reads back what is remembered of an order's payment.
    /// </summary>
    public async Task<LemonSqueezyOrderRecord?> FindAsync(string orderNumber, CancellationToken ct)
    {
        var stored = await _store.GetAsync(LemonSqueezyOrderLink.StoreKey(orderNumber), ct).ConfigureAwait(false);

        return LemonSqueezyOrderRecords.Read(stored);
    }

    /// <summary>
    /// Remembers an order's payment, keeping it only while an order's own record is open for payment.
    /// </summary>
    /// <param name="orderNumber">The order the payment settles.</param>
    /// <param name="orderId">The order at Lemon Squeezy that holds it.</param>
    /// <param name="replace">
    /// Whether a later order, one carrying a larger identifier, may take the place of the one already remembered,
    /// refunds already made being settled between it and its own earlier order first.
    /// </param>
    /// <param name="ct">Cancels the operation.</param>
    public async Task<LemonSqueezyRecordOutcome> RecordAsync(
        string orderNumber,
        string orderId,
        bool replace,
        CancellationToken ct)
    {
        var key = LemonSqueezyOrderLink.StoreKey(orderNumber);
        var value = LemonSqueezyOrderRecords.Write(new LemonSqueezyOrderRecord(orderId));

        // Reading first lets a repeat of the same order return AlreadyRecorded without any write.
        var existing = await FindAsync(orderNumber, ct).ConfigureAwait(false);
        if (existing is null)
        {
            // SetIfAbsent decides between two deliveries racing on an empty key, so only one of
            // them gets Recorded.
            if (await _store.SetIfAbsentAsync(key, value, OrderRetention, ct).ConfigureAwait(false))
            {
                return LemonSqueezyRecordOutcome.Recorded;
            }

            // Another delivery recorded the order first, so read back what it holds.
            existing = await FindAsync(orderNumber, ct).ConfigureAwait(false);
        }

        // An identifier is compared as the text it is rather than as a number, so a figure longer than a number holds
        // is never read back as one that it is not.
        if (existing is not null && string.Equals(existing.OrderId, orderId, StringComparison.Ordinal))
        {
            return LemonSqueezyRecordOutcome.AlreadyRecorded;
        }

        // A different order already held stays unless MayReplaceAsync allows the swap.
        if (existing is not null && !await MayReplaceAsync(existing, orderNumber, orderId, replace, ct).ConfigureAwait(false))
        {
            return LemonSqueezyRecordOutcome.KeptOther;
        }

        // The write overwrites the record and restarts its full OrderRetention. When the read-back
        // above found nothing, because the value expired in between, this write still reports
        // Recorded.
        await _store.SetAsync(key, value, OrderRetention, ct).ConfigureAwait(false);

        return existing is null ? LemonSqueezyRecordOutcome.Recorded : LemonSqueezyRecordOutcome.Replaced;
    }

    /// <summary>
    /// Remembers which checkout an order is, so the payment can be asked again for as that checkout.
    /// </summary>
    public Task RememberCheckoutAsync(string orderNumber, string checkoutId, CancellationToken ct)
    {
        return _store.SetAsync(LemonSqueezyOrderLink.CheckoutKey(orderNumber), checkoutId, CheckoutRetention, ct);
    }

    /// <summary>
    /// Reads back the checkout an order was last prepared under, when one was remembered.
    /// </summary>
    public async Task<string?> FindCheckoutAsync(string orderNumber, CancellationToken ct)
    {
        var stored = await _store.GetAsync(LemonSqueezyOrderLink.CheckoutKey(orderNumber), ct).ConfigureAwait(false);

        // Only a value shaped like a checkout identifier is returned; an absent or malformed value
        // gives null.
        return LemonSqueezyIdentifiers.IsCheckoutId(stored) ? stored : null;
    }

    /// <summary>
    /// Reads back the refund that an order already has in hand, and the total it must not pass.
    /// </summary>
    /// <remarks>
    /// The journal is read back by the identifier of the order, which is what an order's refund is journalled by.
    /// </remarks>
    public async Task<LemonSqueezyRefundStart?> FindRefundAsync(string orderId, CancellationToken ct)
    {
        var stored = await _store.GetAsync(LemonSqueezyRefundJournals.Key(orderId), ct).ConfigureAwait(false);

        return LemonSqueezyRefundJournals.Read(stored);
    }

    /// <summary>
    /// Reads back the refund that was journalled before an order was first recorded, under its own number.
    /// </summary>
    /// <remarks>
    /// An order is met here only when it is exactly the order the journal was started for.
    /// </remarks>
    public async Task<LemonSqueezyRefundStart?> FindLegacyRefundAsync(
        string orderId,
        string orderNumber,
        CancellationToken ct)
    {
        // The legacy journal shares the order record's own key, so it is read by order number and
        // matched against the identifier.
        var stored = await _store.GetAsync(LemonSqueezyOrderLink.StoreKey(orderNumber), ct).ConfigureAwait(false);

        return LemonSqueezyRefundJournals.ReadLegacy(stored, orderId);
    }

    /// <summary>
    /// Journals that a refund has been asked for, before the answer is heard.
    /// </summary>
    public Task StartRefundAsync(
        string orderId,
        string refundId,
        long amountMinor,
        long expectedTotalMinor,
        CancellationToken ct)
    {
        var start = new LemonSqueezyRefundStart(
            LemonSqueezyRefundJournals.RefundKey(refundId),
            amountMinor,
            expectedTotalMinor);

        // One journal per order: a second start replaces the first, and it is kept as long as an
        // order record.
        return _store.SetAsync(
            LemonSqueezyRefundJournals.Key(orderId),
            LemonSqueezyRefundJournals.Write(start),
            OrderRetention,
            ct);
    }

    /// <summary>
    /// Takes back the journal of a refund, once it is settled.
    /// </summary>
    public async Task ClearRefundAsync(string orderId, CancellationToken ct)
    {
        // Whether anything was removed is not reported; clearing an absent journal is not an
        // error.
        await _store.RemoveAsync(LemonSqueezyRefundJournals.Key(orderId), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts the values remembered by the plugin.
    /// </summary>
    public async Task<int> CountAsync(CancellationToken ct)
    {
        var total = 0;

        // One listing per partition, with no paging, so the total is what each listing returns
        // with 200 passed.
        foreach (var key in LemonSqueezyOrderLink.KeyPartitions.Concat(LemonSqueezyRefundJournals.KeyPartitions))
        {
            var keys = await _store.ListKeysAsync(key, 200, ct).ConfigureAwait(false);
            total += keys.Count;
        }

        return total;
    }

    /// <summary>
    /// Forgets an order's payment, when the order that holds the order number has the identifier asked for.
    /// </summary>
    /// <param name="orderNumber">The order number.</param>
    /// <param name="orderId">
    /// The order the order number was found to be held by. An order that holds the number has to be the same.
    /// </param>
    /// <param name="ct">Cancels the operation.</param>
    public async Task<bool> RemoveAsync(string orderNumber, string orderId, CancellationToken ct)
    {
        var current = await FindAsync(orderNumber, ct).ConfigureAwait(false);
        // Ordinal comparison, and a missing record never matches. Cleanup for an earlier order
        // therefore never removes the record of a later order that replaced it.
        if (!string.Equals(current?.OrderId, orderId, StringComparison.Ordinal))
        {
            return false;
        }

        return await _store.RemoveAsync(LemonSqueezyOrderLink.StoreKey(orderNumber), ct).ConfigureAwait(false);
    }

    private static bool IsLater(string candidate, string current)
    {
        // Later means the larger number as ReadNumber reads it. For example "1002" is later than
        // "998", which text order would get wrong.
        var newer = LemonSqueezyIdentifiers.ReadNumber(candidate);
        var older = LemonSqueezyIdentifiers.ReadNumber(current);

        return newer > older;
    }

    private async Task<bool> MayReplaceAsync(
        LemonSqueezyOrderRecord existing,
        string orderNumber,
        string orderId,
        bool replace,
        CancellationToken ct)
    {
        // Without the flag, or for an identifier that is not larger, the existing order is always
        // kept.
        if (!replace || !IsLater(orderId, existing.OrderId))
        {
            return false;
        }

        // An order with a refund still journalled is kept until that refund is settled.
        var refund = await FindRefundAsync(existing.OrderId, ct).ConfigureAwait(false);

        // The legacy journal is checked only when no current one exists. A journal of either kind
        // keeps the existing order.
        if (refund is null && await FindLegacyRefundAsync(existing.OrderId, orderNumber, ct).ConfigureAwait(false) is { })
        {
            return false;
        }

        return refund is null;
    }
}
