/*
 * Builds a LemonSqueezyPaymentGateway from settings.json plus optional overrides, an in-memory
 * store and a LemonSqueezyApiHandler that plays the provider over HTTP, and acts as the panel's
 * host API so tests can drive the whole flow. PayAsync creates a checkout through the gateway.
 * BuyAsync then pays it on the handler and posts each delivery the handler queued to the gateway's
 * webhook route. Order reads the gateway requests from the host collect in Reads for assertions.
 */
using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using LemonSqueezy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Application;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Http;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Tests;

/// <summary>
/// The gateway joined as the example joins it: example/settings.json, the panel SDK stand-in's store and the
/// Lemon Squeezy stand-in behind the "lemonsqueezy" client. Settings may be overridden, or removed with null.
/// </summary>
internal sealed class Harness : IPluginHostPaymentApi
{
    public const string PluginSection = "Plugins:lemonsqueezy:";

    public Harness(Dictionary<string, string?>? overrides = null, TimeProvider? time = null)
    {
        // The in-memory collection is added after the JSON file, so any override key takes
        // precedence over the file's value.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "settings.json"))
            .AddInMemoryCollection(overrides ?? [])
            .Build();
        LemonSqueezy = new LemonSqueezyApiHandler(configuration.GetSection("LemonSqueezy"));
        // The store and the gateway share the same clock when one is given, so expiry-style checks
        // in both advance together.
        Store = new InMemoryPluginStore(time ?? TimeProvider.System);
        var clients = new Clients(LemonSqueezy);
        var logger = NullLogger<LemonSqueezyPaymentGateway>.Instance;
        // The constructor without a clock is chosen when none is given, leaving the gateway to its
        // own default rather than being handed TimeProvider.System.
        Gateway = time is null
            ? new LemonSqueezyPaymentGateway(configuration, logger, clients, Store)
            : new LemonSqueezyPaymentGateway(configuration, logger, clients, Store, time);
    }

    public LemonSqueezyApiHandler LemonSqueezy { get; }

    public InMemoryPluginStore Store { get; }

    public LemonSqueezyPaymentGateway Gateway { get; }

    /// <summary>The checkouts the plugin asked the panel to read.</summary>
    public List<string> Reads { get; } = [];

    /// <summary>
    /// Records the id instead of reading anything, so a test can check which checkouts the webhook
    /// handling asked to be re-read, and how often.
    /// </summary>
    public Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct)
    {
        Reads.Add(gatewayOrderId);
        return Task.CompletedTask;
    }

    /// <summary>An API client over the stand-in, with the example's test key.</summary>
    public LemonSqueezyApiClient Api() => new(
        new HttpClient(LemonSqueezy, disposeHandler: false), "ls-test-key-example-0001", NullLogger.Instance, new PluginHttp(TimeProvider.System));

    public Task<PaymentSession> PayAsync(string orderNumber = "INV-1", long amountMinor = 1500) =>
        Gateway.CreatePaymentAsync(
            new PaymentInstruction { OrderNumber = orderNumber, AmountMinor = amountMinor, ReturnUrl = "https://panel.example.com/return" },
            CancellationToken.None);

    /// <summary>The payer pays the checkout and every queued delivery is posted to the webhook route; the replies.</summary>
    public async Task<List<PluginReply>> BuyAsync(string checkoutId)
    {
        LemonSqueezy.Pay(checkoutId);
        return await DeliverAsync();
    }

    public async Task<List<PluginReply>> DeliverAsync()
    {
        var replies = new List<PluginReply>();
        // Deliveries are posted one at a time in the order the handler returns them, and the
        // replies keep that order.
        foreach (var delivery in LemonSqueezy.TakeDeliveries())
        {
            replies.Add(await PostAsync(delivery.Body, delivery.Signature));
        }

        return replies;
    }

    /// <summary>
    /// Host is this harness, so any order read the gateway requests while handling the webhook
    /// lands in Reads.
    /// </summary>
    public Task<PluginReply> PostAsync(string body, string signature) =>
        Gateway.HandleAsync(
            new PluginCall(
                PluginArea.Payment,
                PluginRouteMethod.Post,
                "/webhook",
                new Dictionary<string, IReadOnlyList<string>> { ["X-Signature"] = [signature] },
                Encoding.UTF8.GetBytes(body),
                this),
            CancellationToken.None);

    private sealed class Clients(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// disposeHandler: false keeps the shared handler, and the state it holds, usable after a
        /// client is disposed.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }
}
