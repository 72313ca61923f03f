// Stand-in for the hosting panel's plugin SDK: the routes a plugin serves through the panel.
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Endpoints;

public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>A request the panel hands to the plugin; Host is the panel's API object.</summary>
public sealed record PluginCall(
    PluginArea Area,
    PluginRouteMethod Method,
    string Route,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Headers,
    ReadOnlyMemory<byte> Body,
    object? Host);

public sealed record PluginReply(int Status, byte[] Body, string ContentType)
{
    public static PluginReply Problem(int status, string code, string? detail) => new(
        status,
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { status, code, detail })),
        "application/problem+json");

    public static PluginReply Raw(int status, byte[] body, string contentType) => new(status, body, contentType);
}
