/*
 * Maps the raw status and event words of Lemon Squeezy payloads onto the plugin's enums through
 * two fixed lookup tables, turning a null or unlisted word into Unknown instead of throwing.
 */
namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

/// <summary>
/// The words Lemon Squeezy speaks - mapped to the values the plugin reads.
/// </summary>
internal static class LemonSqueezyStatusWords
{
    /// <summary>
    /// Keys are matched case-sensitively, since the dictionary uses the default ordinal string
    /// comparer, so "Paid" reads as Unknown.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LemonSqueezyOrderStatus> OrderWords = new Dictionary<string, LemonSqueezyOrderStatus>
    {
        ["pending"] = LemonSqueezyOrderStatus.Pending,
        ["failed"] = LemonSqueezyOrderStatus.Failed,
        ["paid"] = LemonSqueezyOrderStatus.Paid,
        ["refunded"] = LemonSqueezyOrderStatus.Refunded,
        ["partial_refund"] = LemonSqueezyOrderStatus.PartialRefund,
        ["fraudulent"] = LemonSqueezyOrderStatus.Fraudulent,
    };

    /// <summary>
    /// Only these two event names are listed, so every other event name reads as Unknown.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LemonSqueezyWebhookEvent> EventWords = new Dictionary<string, LemonSqueezyWebhookEvent>
    {
        ["order_created"] = LemonSqueezyWebhookEvent.OrderCreated,
        ["order_refunded"] = LemonSqueezyWebhookEvent.OrderRefunded,
    };

    /// <summary>
    /// Null is checked first because TryGetValue throws on a null key.
    /// </summary>
    public static LemonSqueezyOrderStatus Order(string? raw) =>
        raw != null && OrderWords.TryGetValue(raw, out var status) ? status : LemonSqueezyOrderStatus.Unknown;

    /// <summary>
    /// The same null guard applies to event names.
    /// </summary>
    public static LemonSqueezyWebhookEvent Event(string? raw) =>
        raw != null && EventWords.TryGetValue(raw, out var found) ? found : LemonSqueezyWebhookEvent.Unknown;
}
