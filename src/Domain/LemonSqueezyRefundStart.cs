namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// The record of starting a refund - what the webhook that finishes it reads.
/// </summary>
/// <param name="RefundKey">The refund's name - the hash of its id.</param>
/// <param name="AmountMinor">The minor units of the refund, as the host said them.</param>
/// <param name="ExpectedTotalMinor">The order's total, as the host reported it the moment it asked.</param>
internal sealed record LemonSqueezyRefundStart(string RefundKey, long AmountMinor, long ExpectedTotalMinor);
