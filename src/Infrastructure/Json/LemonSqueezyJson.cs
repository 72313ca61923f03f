/*
 * One default options instance shared by requests, responses and webhooks.
 */
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Json;

internal static class LemonSqueezyJson
{
    public static readonly JsonSerializerOptions Options = new();
}
