// Stand-in for the hosting panel's plugin SDK: the contract of a payment plugin.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Payment;

public interface IPaymentPlugin
{
    /// <summary>The ISO 4217 numeric code of the currency the plugin charges in.</summary>
    string? CurrencyCode { get; }

    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    Task<string?> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

public sealed record PaymentInstruction
{
    public required string OrderNumber { get; init; }
    public required long AmountMinor { get; init; }
    /// <summary>ISO 4217 numeric code; null for the plugin's own currency.</summary>
    public string? Currency { get; init; }
    public required string ReturnUrl { get; init; }
    public string? Description { get; init; }
    public string? PayerEmail { get; init; }
    public string? PayerName { get; init; }
    public string? Language { get; init; }
    public string? BillingCountry { get; init; }
}

public sealed record RefundInstruction
{
    public required string GatewayOrderId { get; init; }
    public string? TransactionId { get; init; }
    public required string RefundId { get; init; }
    public required long AmountMinor { get; init; }
    public long AlreadyRefundedMinor { get; init; }
    public string? Currency { get; init; }
}

public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl);

public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? TransactionId,
    string? ProviderStatus,
    long? AmountMinor = null,
    string? Currency = null,
    string? Message = null);
