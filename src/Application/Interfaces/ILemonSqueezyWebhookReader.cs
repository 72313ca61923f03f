namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Application.Interfaces;

using Domain;

/// <summary>
/// Reads only what the endpoint needs out of a signed delivery body.
/// </summary>
internal interface ILemonSqueezyWebhookReader
{
    /// <summary>
    /// The interesting fields of a signed delivery body, or <c>null</c> when the body is not
    /// one. The body's own claims are never trusted before its signature is proven, so the
    /// endpoint calls this only afterwards.
    /// </summary>
    LemonSqueezyWebhookDelivery? Read(ReadOnlySpan<byte> body);
}
