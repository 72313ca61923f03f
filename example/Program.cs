// The panel's part, and no more: loads the Lemon Squeezy payment plugin as the hosting panel does, over the
// Lemon Squeezy stand-in, and runs its jobs from commands typed one a line.
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using LemonSqueezy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Application;

// The program takes exactly one argument, the settings JSON path; any other count prints the usage
// to standard error and exits with code 2.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Example <settings.json>");
    return 2;
}

// Path.GetFullPath resolves a relative settings path against the current directory before the
// builder reads it.
var configuration = new ConfigurationBuilder().AddJsonFile(Path.GetFullPath(args[0])).Build();
// A threshold of Trace sends every log line to standard error, so standard output carries only the
// command results printed below.
using var loggers = LoggerFactory.Create(logging => logging.AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace));
var lemonSqueezy = new LemonSqueezyApiHandler(configuration.GetSection("LemonSqueezy"));
// One gateway object is passed to the Panel three times, as payment plugin, endpoints and status,
// so all three calls reach the same instance and the same in-memory store.
var gateway = new LemonSqueezyPaymentGateway(
    configuration,
    loggers.CreateLogger<LemonSqueezyPaymentGateway>(),
    new StandInClients(lemonSqueezy),
    new InMemoryPluginStore(TimeProvider.System));
// The "ReturnUrl" setting is copied into every payment instruction the pay command builds.
var panel = new Panel(gateway, gateway, gateway, lemonSqueezy, configuration["ReturnUrl"]!);

// The loop runs until standard input ends, when ReadLine gives null.
while (Console.ReadLine() is { } line)
{
    // Runs of spaces are dropped, so a blank or all-space line matches no pattern and is skipped;
    // otherwise the first word is the command and the rest are its arguments.
    if (line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var command, .. var words])
    {
        try
        {
            // Any exception, such as a long.Parse failure on a bad amount or an error thrown by
            // the plugin, is printed as one "error:" line, and the loop goes on to the next
            // command.
            await panel.RunAsync(command, words);
        }
        catch (Exception exception)
        {
            Console.WriteLine($"error: {exception.Message}");
        }
    }
}

return 0;

/// <summary>The panel's named HTTP clients, each going through the Lemon Squeezy stand-in.</summary>
internal sealed class StandInClients(HttpMessageHandler handler) : IHttpClientFactory
{
    /// <summary>
    /// The name is ignored, so every named client goes to the one shared handler; disposeHandler:
    /// false lets a client be disposed without disposing that handler and the account state it
    /// holds.
    /// </summary>
    public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
}

/// <summary>The panel: calls the plugin only through the SDK's interfaces and serves its payment API.</summary>
internal sealed class Panel(
    IPaymentPlugin payments,
    IPluginEndpoints endpoints,
    IPluginStatus status,
    LemonSqueezyApiHandler lemonSqueezy,
    string returnUrl) : IPluginHostPaymentApi
{
    /// <summary>
    /// Maps a checkout id to the transaction id from the last read that showed Paid; refunds pass
    /// it back to the plugin.
    /// </summary>
    private readonly Dictionary<string, string> _transactions = new();
    /// <summary>
    /// For each checkout, maps each refund id to the amount last sent under it; RefundAsync sums
    /// these amounts to report what has already been refunded.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, long>> _refunds = new();

    /// <summary>Runs one command and prints its result, a line each.</summary>
    public async Task RunAsync(string command, string[] words) => Console.WriteLine((command, words) switch
    {
        ("pay", [var order, var amount, .. var options]) => await PayAsync(order, long.Parse(amount), Options(options)),
        ("buy", [var checkout, .. var outcome]) => await BuyAsync(checkout, outcome.FirstOrDefault() ?? "paid"),
        ("status", [var checkout]) => await ReadAsync(checkout),
        ("refund", [var checkout, var amount, var refundId]) => await RefundAsync(checkout, long.Parse(amount), refundId),
        ("check", []) => await CheckAsync(),
        ("currency", []) => $"currency {payments.CurrencyCode}",
        ("webhook", [var file, var signature]) => await PostAsync(await File.ReadAllBytesAsync(file), signature),
        _ => "commands: pay <order> <amount-minor> [description= email= name= language= country= currency=], "
             + "buy <checkout> [outcome], status <checkout>, refund <checkout> <amount-minor> <refund-id>, check, currency, "
             + "webhook <body-file> <signature>",
    });

    /// <summary>
    /// Through this host callback the plugin asks the panel to read an order again; the panel runs
    /// the same read as the status command, so a Paid result also records its transaction.
    /// </summary>
    public async Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct) =>
        Console.WriteLine($"panel read {gatewayOrderId}: {await ReadAsync(gatewayOrderId)}");

    /// <summary>
    /// Each option is split at its first '=' only, so "description=a=b" gives "a=b", and an option
    /// with no '=' maps to an empty string; a repeated option name makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Options(string[] options) =>
        options.Select(option => option.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair.ElementAtOrDefault(1) ?? "");

    private async Task<string> PayAsync(string order, long amount, Dictionary<string, string> options)
    {
        // Options that were not given reach the instruction as null.
        var session = await payments.CreatePaymentAsync(
            new PaymentInstruction
            {
                OrderNumber = order,
                AmountMinor = amount,
                ReturnUrl = returnUrl,
                Currency = options.GetValueOrDefault("currency"),
                Description = options.GetValueOrDefault("description"),
                PayerEmail = options.GetValueOrDefault("email"),
                PayerName = options.GetValueOrDefault("name"),
                Language = options.GetValueOrDefault("language"),
                BillingCountry = options.GetValueOrDefault("country"),
            },
            CancellationToken.None);
        // The gateway order id printed here is the checkout id that the buy, status and refund
        // commands take.
        return $"checkout {session.GatewayOrderId} {session.RedirectUrl}";
    }

    private async Task<string> BuyAsync(string checkout, string outcome)
    {
        Console.WriteLine($"order {lemonSqueezy.Pay(checkout, outcome)}");
        return await PostDeliveriesAsync();
    }

    private async Task<string> ReadAsync(string checkout)
    {
        var read = await payments.GetStatusAsync(checkout, CancellationToken.None);
        // A transaction id is recorded only from a Paid read that carries one, and a later such
        // read overwrites it.
        if (read is { State: GatewayPaymentState.Paid, TransactionId: { } transaction })
        {
            _transactions[checkout] = transaction;
        }

        return $"{read.State} {read.ProviderStatus} transaction={read.TransactionId} amount={read.AmountMinor} currency={read.Currency}";
    }

    private async Task<string> RefundAsync(string checkout, long amount, string refundId)
    {
        // This gets the checkout's refund map, or creates and stores an empty one on its first
        // refund.
        var refunds = _refunds.TryGetValue(checkout, out var known) ? known : _refunds[checkout] = new();
        var reference = await payments.RefundAsync(
            new RefundInstruction
            {
                GatewayOrderId = checkout,
                TransactionId = _transactions.GetValueOrDefault(checkout),
                RefundId = refundId,
                AmountMinor = amount,
                AlreadyRefundedMinor = refunds.Where(refund => refund.Key != refundId).Sum(refund => refund.Value),
            },
            CancellationToken.None);
        // The amount is recorded only after the plugin returns, so a refund that throws is never
        // counted.
        refunds[refundId] = amount;
        Console.WriteLine($"refund {reference}");
        return await PostDeliveriesAsync();
    }

    private async Task<string> CheckAsync()
    {
        var report = await status.GetStatusAsync(CancellationToken.None);
        return $"{report.Health} {report.Detail}";
    }

    /// <summary>Posts the queued deliveries to the plugin's webhook route, as the panel does; their replies, a line each.</summary>
    private async Task<string> PostDeliveriesAsync()
    {
        var replies = new List<string>();
        foreach (var delivery in lemonSqueezy.TakeDeliveries())
        {
            replies.Add(await PostAsync(System.Text.Encoding.UTF8.GetBytes(delivery.Body), delivery.Signature));
        }

        return replies.Count == 0 ? "no webhook deliveries" : string.Join(Environment.NewLine, replies);
    }

    private async Task<string> PostAsync(byte[] body, string signature)
    {
        // The signature goes in the X-Signature header, and the panel passes itself as the host
        // API, which lets the plugin call RequestOrderReadAsync during the call.
        var reply = await endpoints.HandleAsync(
            new PluginCall(
                PluginArea.Payment,
                PluginRouteMethod.Post,
                "/webhook",
                new Dictionary<string, IReadOnlyList<string>> { ["X-Signature"] = [signature] },
                body,
                this),
            CancellationToken.None);
        return $"webhook {reply.Status} {System.Text.Encoding.UTF8.GetString(reply.Body)}";
    }
}
