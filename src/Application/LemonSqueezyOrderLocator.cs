using Renrelia.Hostpanel.Plugins.LemonSqueezy.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Application;

/// <summary>
/// Finds the order that an answer concerns, starting from the only key that the service holds again at every step.
/// </summary>
/// <remarks>
/// Lemon Squeezy runs no search of its own by anything but its identifiers, so a local order has to be found from the
/// checkout that names it in its custom data. The checkout is read again wherever it stands at that source, a query by
/// an identifier as well as a redirect that brings its identifier along, so the answer behind the order can be believed.
///
/// A checkout is followed only when it names its own, is of the host's own store and of the host's own mode, and is
/// holding an order number of an order of this plugin. A checkout that names another checkout, that is of another store
/// or mode, or that holds any other number is not the order's, however it is reached.
/// </remarks>
internal sealed class LemonSqueezyOrderLocator
{
    private readonly ILemonSqueezyApi _api;
    private readonly LemonSqueezyOrderStore _orders;
    private readonly LemonSqueezyEnvironment _environment;
    private readonly ILogger _logger;

    public LemonSqueezyOrderLocator(
        ILemonSqueezyApi api,
        LemonSqueezyOrderStore orders,
        LemonSqueezyEnvironment environment,
        ILogger logger)
    {
        _api = api;
        _orders = orders;
        _environment = environment;
        _logger = logger;
    }

    /// <summary>
    /// Finds the order whose checkout it is.
    /// </summary>
    /// <param name="checkoutId">The checkout that the order asked for, and that the host itself hands out.</param>
    /// <param name="ct">Cancels the lookup.</param>
    /// <returns>
    /// The order located; or <see cref="LemonSqueezyLocationKind.Unknown"/> when the service holds no such checkout,
    /// and <see cref="LemonSqueezyLocationKind.Mismatch"/> when it holds one but the order does not follow that
    /// checkout.
    /// </returns>
    public async Task<LemonSqueezyLocation> FindAsync(string checkoutId, CancellationToken ct)
    {
        // The checkout is read again from the service rather than taken from the caller, so every
        // field tested below is the service's own. A null answer means the service holds no such
        // checkout.
        var checkout = await _api.GetCheckoutAsync(checkoutId, ct).ConfigureAwait(false);
        if (checkout is null)
        {
            return new LemonSqueezyLocation(LemonSqueezyLocationKind.Unknown, null, null, null);
        }

        // The answer must name the checkout asked for, belong to this store and mode, and carry an
        // order number of this plugin. Any one failing makes the result Mismatch.
        if (!checkout.IsFor(checkoutId)
            || checkout.StoreId != _environment.StoreId
            || checkout.TestMode != LemonSqueezyModes.TestFlag(_environment.Mode)
            || checkout.OrderNumber is not { } orderNumber
            || !LemonSqueezyOrderLink.IsOrderNumber(orderNumber))
        {
            // Only the identifier asked for is logged, since nothing in the answer has been
            // accepted.
            _logger.LogWarning(
                "Lemon Squeezy checkout {CheckoutId} was asked for but the answer is not that checkout, or is of another store or mode, or carries no order number of this plugin, so it is not followed",
                checkoutId);

            return new LemonSqueezyLocation(LemonSqueezyLocationKind.Mismatch, null, null, null);
        }

        // The order number has passed IsOrderNumber before it is used as a store key. The record
        // may still be null, for one never recorded or aged out, and the result is then Located
        // with no record.
        var record = await _orders.FindAsync(orderNumber, ct).ConfigureAwait(false);

        return new LemonSqueezyLocation(LemonSqueezyLocationKind.Located, checkout, orderNumber, record);
    }
}
