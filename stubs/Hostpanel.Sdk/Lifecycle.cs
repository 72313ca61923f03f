// Stand-in for the hosting panel's plugin SDK: how a plugin reports its own health.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Lifecycle;

public interface IPluginStatus
{
    Task<PluginStatusReport> GetStatusAsync(CancellationToken ct);
}

public sealed record PluginStatusReport(PluginHealth Health, string Detail);
