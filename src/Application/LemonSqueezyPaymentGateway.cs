using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Http;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Webhooks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Application;

/// <summary>
/// Collects the host's own payments with Lemon Squeezy: the checkout it sets up, the answer it reads back, the refunds
/// it makes and the delivery of the service's notifications.
/// </summary>
public sealed class LemonSqueezyPaymentGateway : PaymentGatewayBase, IPaymentPlugin, IPluginEndpoints, IPluginStatus
{
    /// <summary>
    /// The identifier this plugin is known by.
    /// </summary>
    public const string PluginId = "lemonsqueezy";

    /// <summary>
    /// How long a new checkout stays open for the payer to leave it and come back.
    /// </summary>
    public static readonly TimeSpan CheckoutLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// How close to its end a previously prepared checkout may stand and still be offered to the payer again.
    /// </summary>
    public static readonly TimeSpan ReuseMargin = TimeSpan.FromHours(1);

    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly PluginHttp _pluginHttp;
    private readonly LemonSqueezySettings _settings;
    private readonly LemonSqueezyOrderStore _orders;

    public LemonSqueezyPaymentGateway(
        IConfiguration configuration,
        ILogger<LemonSqueezyPaymentGateway> logger,
        IHttpClientFactory httpClientFactory,
        IPluginStore store)
        : this(configuration, logger, httpClientFactory, store, TimeProvider.System)
    { }

    /// <summary>
    /// A construction with the clock injectable, so the checkout's lifetime is testable.
    /// </summary>
    internal LemonSqueezyPaymentGateway(
        IConfiguration configuration,
        ILogger<LemonSqueezyPaymentGateway> logger,
        IHttpClientFactory httpClientFactory,
        IPluginStore store,
        TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(time);

        // The client comes from the factory by the plugin's identifier, so its named configuration
        // applies. It is shared by every API client this gateway builds.
        _http = httpClientFactory.CreateClient(PluginId);
        _time = time;
        _pluginHttp = new PluginHttp(time);
        _settings = new LemonSqueezySettings(GetConfig);
        _orders = new LemonSqueezyOrderStore(store);
    }

    /// <summary>
    /// The currency configured for this plugin, by its numeric code.
    /// </summary>
    public string? CurrencyCode => _settings.Currency().Numeric;

    /// <summary>
    /// Sets up the checkout that the payer is sent to, or gives back the one that is still in place.
    /// </summary>
    public async Task<PaymentSession> CreatePaymentAsync(
        PaymentInstruction instruction,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        // The payer returns to this address, so anything but an absolute https address is refused
        // before the service is called.
        if (!Uri.TryCreate(instruction.ReturnUrl, UriKind.Absolute, out var returnUrl) || returnUrl.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("The return URL must be an absolute https address.", nameof(instruction));
        }

        // The locator and the webhook find the order again only from this number in the custom
        // data. A number that cannot be carried there could never be settled.
        if (!LemonSqueezyOrderLink.IsOrderNumber(instruction.OrderNumber))
        {
            throw new ArgumentException("The order number cannot be carried in the custom data.", nameof(instruction));
        }

        // The amount is from 1 to 2147483647 minor units, so it fits a 32-bit integer.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instruction.AmountMinor);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(instruction.AmountMinor, LemonSqueezyAmounts.MaxMinor);

        // The signing secret has to be in place before an order reaches the service, since the host holds nothing of an
        // answer coming without one.
        _settings.RequireWebhookSecret();

        var environment = _settings.ConfiguredEnvironment();
        // A null currency is accepted and the configured one applies; any other value must equal
        // the configured numeric code exactly.
        RequireConfiguredCurrency(instruction.Currency, environment);

        var order = new LemonSqueezyCheckoutOrder(
            instruction.OrderNumber,
            instruction.AmountMinor,
            instruction.ReturnUrl,
            LemonSqueezyProductNames.For(instruction.Description, instruction.OrderNumber),
            environment.StoreId,
            _settings.VariantId(environment.Mode),
            LemonSqueezyModes.TestFlag(environment.Mode),
            _time.GetUtcNow() + CheckoutLifetime,
            LemonSqueezyPayerEmails.Prefill(instruction.PayerEmail),
            LemonSqueezyLocales.For(instruction.Language),
            LemonSqueezyPayerNames.Prefill(instruction.PayerName),
            LemonSqueezyBillingCountries.Prefill(instruction.BillingCountry));

        var api = CreateClient(environment.Mode);

        // A checkout prepared before this one, that has not been used and is still well within its own lifetime, is
        // offered again instead of a new one.
        var reused = await FindOpenCheckoutAsync(api, order, ct).ConfigureAwait(false);
        if (reused is not null)
        {
            return reused;
        }

        var checkout = await api.CreateCheckoutAsync(order, ct).ConfigureAwait(false);

        // The created checkout is read back field by field against the order. A mismatch throws
        // before anything is remembered or handed out.
        if (!IsCheckoutOf(checkout, order) || checkout.Id is not { } checkoutId)
        {
            throw new LemonSqueezyRejectedException(LemonSqueezyRejection.CheckoutNotUsable);
        }

        // The page address goes to the payer, so it must be a checkout page of the service's own
        // host.
        if (!LemonSqueezyHosts.IsCheckoutUrl(checkout.Url))
        {
            throw new LemonSqueezyRejectedException(LemonSqueezyRejection.ForeignCheckoutPage);
        }

        // The checkout is remembered only after both checks pass.
        await RememberCheckoutAsync(order.OrderNumber, checkoutId, ct).ConfigureAwait(false);

        // The checkout identifier is what the host keys the payment by and what the host sends back to read the answer
        // by, so it has to be one that those answers can hold again.
        return new PaymentSession(checkoutId, checkout.Url);
    }

    /// <summary>
    /// Reads what Lemon Squeezy holds of the order's checkout.
    /// </summary>
    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);

        // The host keys every payment by the checkout identifier that this plugin hands out when the checkout is made,
        // so no answer is made for an identifier that could not be one.
        if (!LemonSqueezyIdentifiers.IsCheckoutId(gatewayOrderId))
        {
            return Unknown();
        }

        var environment = _settings.ConfiguredEnvironment();
        var api = CreateClient(environment.Mode);

        var status = new LemonSqueezyStatusReader(api, Locator(api, environment), _orders, environment, Logger, _time);

        // A reader that finds nothing also gives Unknown, so the host never receives null.
        return await status.ReadAsync(gatewayOrderId, ct).ConfigureAwait(false)
            ?? Unknown();
    }

    /// <summary>
    /// Returns to the payer an amount of an order.
    /// </summary>
    public async Task<string?> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        ArgumentException.ThrowIfNullOrWhiteSpace(instruction.GatewayOrderId);

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instruction.AmountMinor);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(instruction.AmountMinor, LemonSqueezyAmounts.MaxMinor);

        // Zero already refunded is allowed. Both amounts are capped like the charge, so their sum
        // stays far inside a long.
        ArgumentOutOfRangeException.ThrowIfNegative(instruction.AlreadyRefundedMinor);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(instruction.AlreadyRefundedMinor, LemonSqueezyAmounts.MaxMinor);

        // Unlike a status read, a refund for a malformed identifier throws rather than reporting
        // Unknown.
        if (!LemonSqueezyIdentifiers.IsCheckoutId(instruction.GatewayOrderId))
        {
            throw new LemonSqueezyRejectedException(LemonSqueezyRejection.CheckoutUnknown);
        }

        var environment = _settings.ConfiguredEnvironment();
        RequireConfiguredCurrency(instruction.Currency, environment);

        var api = CreateClient(environment.Mode);

        var refunds = new LemonSqueezyRefunds(api, Locator(api, environment), _orders, environment, Logger);

        return await refunds.RefundAsync(instruction, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands the local endpoints that this plugin serves to the webhook endpoint.
    /// </summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Here TryEnvironment is used where the other entry points call ConfiguredEnvironment. How
        // a delivery is handled under an incomplete configuration is left to the endpoint.
        var endpoint = new LemonSqueezyWebhookEndpoint(
            _settings.TryEnvironment(),
            _settings.WebhookSecret(),
            new LemonSqueezyWebhookReader(),
            _orders,
            Logger);

        return await endpoint.HandleAsync(call, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks that the plugin is wired up, together with the credentials and the products it is configured for.
    /// </summary>
    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        LemonSqueezyConnectionCheck check;

        // Only a rejection from the settings becomes an Error report. Other exceptions, and
        // anything thrown by the check itself, propagate.
        try
        {
            _settings.RequireWebhookSecret();

            var environment = _settings.ConfiguredEnvironment();

            check = new LemonSqueezyConnectionCheck(CreateClient(environment.Mode), environment, _settings.VariantId(environment.Mode), _orders);
        }
        catch (LemonSqueezyRejectedException ex)
        {
            return new PluginStatusReport(PluginHealth.Error, ex.Message);
        }

        return await check.CheckAsync(ct).ConfigureAwait(false);
    }

    private async Task RememberCheckoutAsync(string orderNumber, string checkoutId, CancellationToken ct)
    {
        try
        {
            await _orders.RememberCheckoutAsync(orderNumber, checkoutId, ct).ConfigureAwait(false);
        }
        catch (PluginStoreQuotaException)
        {
            // The payment is then settled by the host's polling, and the payer is not held back from the checkout.
            Logger.LogWarning("The plugin store is full, so the checkout of a new payment could not be remembered; the payment is settled by the host's polling instead of by the webhook");
        }
    }

    /// <summary>
    /// Finds the checkout that an order was last prepared under, when that checkout still stands at the service.
    /// </summary>
    /// <remarks>
    /// This is what stops a payer who leaves the page mid-way, or looks a second time, from being sent to a second
    /// checkout beside the first. One is followed only when it is still the order's own, of the host's own store and
    /// mode, for the same amount, the order is not yet recorded as paid, and it is not close to its expiry.
    /// </remarks>
    private async Task<PaymentSession?> FindOpenCheckoutAsync(
        ILemonSqueezyApi api,
        LemonSqueezyCheckoutOrder order,
        CancellationToken ct)
    {
        var checkoutId = await _orders.FindCheckoutAsync(order.OrderNumber, ct).ConfigureAwait(false);
        // Nothing is reused when no checkout was remembered, or when the order is already recorded
        // as paid.
        if (checkoutId is null || await _orders.FindAsync(order.OrderNumber, ct).ConfigureAwait(false) is not null)
        {
            return null;
        }

        var checkout = await api.GetCheckoutAsync(checkoutId, ct).ConfigureAwait(false);
        if (checkout is null)
        {
            return null;
        }

        if (checkout.Url is not { } url
            || !checkout.IsFor(checkoutId)
            || !IsCheckoutOf(checkout, order)
            || !LemonSqueezyHosts.IsCheckoutUrl(url)
            || (checkout.ExpiresAt is { } expiresAt && expiresAt - _time.GetUtcNow() < ReuseMargin))
        {
            return null;
        }

        return new PaymentSession(checkoutId, url);
    }

    private static void RequireConfiguredCurrency(string? currency, LemonSqueezyEnvironment environment)
    {
        if (currency is not null && !string.Equals(currency, environment.Currency.Numeric, StringComparison.Ordinal))
        {
            throw new LemonSqueezyRejectedException(LemonSqueezyRejection.UnsupportedCurrency);
        }
    }

    private static bool IsCheckoutOf(LemonSqueezyCheckout checkout, LemonSqueezyCheckoutOrder order)
    {
        // The order number is compared ordinally, and a checkout with a malformed identifier never
        // matches.
        return LemonSqueezyIdentifiers.IsCheckoutId(checkout.Id)
            && checkout.StoreId == order.StoreId
            && checkout.VariantId == order.VariantId
            && checkout.TestMode == order.TestMode
            && checkout.CustomPriceMinor == order.AmountMinor
            && checkout.OrderNumber == order.OrderNumber;
    }

    private static GatewayPaymentStatus Unknown() => new(
        GatewayPaymentState.Unknown,
        null,
        LemonSqueezyCheckoutState.NotFound.ToString(),
        null,
        null,
        null);

    private LemonSqueezyOrderLocator Locator(
        ILemonSqueezyApi api,
        LemonSqueezyEnvironment environment)
    {
        return new LemonSqueezyOrderLocator(api, _orders, environment, Logger);
    }

    private LemonSqueezyApiClient CreateClient(LemonSqueezyMode mode)
    {
        // A new API client per call, keyed for the given mode, over the one shared HttpClient.
        return new LemonSqueezyApiClient(_http, _settings.ApiKey(mode), Logger, _pluginHttp);
    }
}
