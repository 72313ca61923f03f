// Stand-in for the hosting panel's plugin SDK: the base class the panel's payment plugins derive from.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

public abstract class PaymentGatewayBase
{
    private readonly string _pluginId;
    private readonly IConfiguration _configuration;

    protected PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _pluginId = pluginId;
        _configuration = configuration;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>The plugin's own setting, from the section Plugins:&lt;pluginId&gt;; null when absent.</summary>
    protected string? GetConfig(string key) => _configuration[$"Plugins:{_pluginId}:{key}"];
}
