// Stand-in for the hosting panel's plugin SDK: what the panel offers a payment plugin.
namespace Hostpanel.Sdk.Plugins.Host;

public interface IPluginHostPaymentApi
{
    /// <summary>Asks the panel to read the payment's status again.</summary>
    Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct);
}
