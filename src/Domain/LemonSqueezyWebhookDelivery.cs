namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// The facts one verified webhook delivery carried - the event and the order the data
/// describes, no more than the log needs.
/// </summary>
internal sealed record LemonSqueezyWebhookDelivery(
    string? EventName,
    bool? TestMode,
    string? DataType,
    string? OrderId,
    long? StoreId,
    string? Status,
    string? OrderNumber);
