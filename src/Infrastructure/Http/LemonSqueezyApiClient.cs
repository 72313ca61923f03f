using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Exceptions;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Exceptions.Enums;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Json;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Http;

/// <summary>
/// Each call either returns a domain object or throws LemonSqueezyApiException. Only the Get
/// methods turn NotFound into null, so a 404 on create or refund still throws.
/// </summary>
internal sealed class LemonSqueezyApiClient : ILemonSqueezyApi
{
    // The host discourages unbounded reads: anything larger than any real Lemon
    // Squeezy answer fails instead of growing a byte buffer inside a payment
    // request.
    public const int MaxResponseBytes = 1024 * 1024;

    private const string BearerScheme = "Bearer";
    private const string JsonApiMediaType = "application/vnd.api+json";
    /// <summary>
    /// The same limit applies twice per call, once to the send and once to the bounded body read.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// This origin is the host every answer must finally come from, even after redirects.
    /// </summary>
    private static readonly Uri ApiOrigin = new(LemonSqueezyEndpoints.BaseAddress);

    // Codes Lemon Squeezy uses to refuse a particular request rather than fail the
    // service. Anything outside this set that still is not success is not treated as
    // a refusal.
    private static readonly HashSet<HttpStatusCode> RefusalStatuses =
    [
        HttpStatusCode.BadRequest,
        HttpStatusCode.MethodNotAllowed,
        HttpStatusCode.UnprocessableEntity,
    ];

    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly ILogger _logger;
    private readonly PluginHttp _pluginHttp;

    public LemonSqueezyApiClient(HttpClient http, string apiKey, ILogger logger, PluginHttp pluginHttp)
    {
        // A blank key is rejected here. Otherwise each call would go out with an empty bearer
        // token.
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        _http = http;
        _apiKey = apiKey;
        _logger = logger;
        _pluginHttp = pluginHttp;
    }

    public async Task<LemonSqueezyCheckout> CreateCheckoutAsync(
        LemonSqueezyCheckoutOrder order,
        CancellationToken ct)
    {
        string request = LemonSqueezyRequests.CreateCheckout(order);

        LemonSqueezyResourceWire<LemonSqueezyCheckoutAttributesWire> data = Read<LemonSqueezyCheckoutAttributesWire>(
            await SendAsync(HttpMethod.Post, LemonSqueezyEndpoints.Checkouts, LemonSqueezyOperations.CreateCheckout, request, ct),
            LemonSqueezyRequests.CheckoutsType,
            LemonSqueezyOperations.CreateCheckout);

        // A resource with the right type but no attributes is treated as unreadable, never as an
        // absent record.
        return data.Attributes?.ToDomain(data.Id)
            ?? throw Unreadable(LemonSqueezyOperations.CreateCheckout);
    }

    public async Task<LemonSqueezyCheckout?> GetCheckoutAsync(string checkoutId, CancellationToken ct)
    {
        try
        {
            LemonSqueezyResourceWire<LemonSqueezyCheckoutAttributesWire> data = Read<LemonSqueezyCheckoutAttributesWire>(
                await SendAsync(
                    HttpMethod.Get,
                    LemonSqueezyEndpoints.Checkout(checkoutId),
                    LemonSqueezyOperations.GetCheckout,
                    null,
                    ct),
                LemonSqueezyRequests.CheckoutsType,
                LemonSqueezyOperations.GetCheckout);

            return data.Attributes?.ToDomain(data.Id)
                ?? throw Unreadable(LemonSqueezyOperations.GetCheckout);
        }
        catch (LemonSqueezyApiException ex) when (ex.Kind == LemonSqueezyFailureKind.NotFound)
        {
            return null;
        }
    }

    public async Task<LemonSqueezyOrder?> GetOrderAsync(string orderId, CancellationToken ct)
    {
        try
        {
            LemonSqueezyResourceWire<LemonSqueezyOrderAttributesWire> data = Read<LemonSqueezyOrderAttributesWire>(
                await SendAsync(HttpMethod.Get, LemonSqueezyEndpoints.Order(orderId), LemonSqueezyOperations.GetOrder, null, ct),
                LemonSqueezyRequests.OrdersType,
                LemonSqueezyOperations.GetOrder);

            return data.Attributes?.ToDomain(data.Id)
                ?? throw Unreadable(LemonSqueezyOperations.GetOrder);
        }
        catch (LemonSqueezyApiException ex) when (ex.Kind == LemonSqueezyFailureKind.NotFound)
        {
            return null;
        }
    }

    public async Task<LemonSqueezyOrder> RefundOrderAsync(string orderId, long amountMinor, CancellationToken ct)
    {
        string request = LemonSqueezyRequests.RefundOrder(orderId, amountMinor);

        LemonSqueezyResourceWire<LemonSqueezyOrderAttributesWire> data = Read<LemonSqueezyOrderAttributesWire>(
            await SendAsync(HttpMethod.Post, LemonSqueezyEndpoints.OrderRefund(orderId), LemonSqueezyOperations.RefundOrder, request, ct),
            LemonSqueezyRequests.OrdersType,
            LemonSqueezyOperations.RefundOrder);

        return data.Attributes?.ToDomain(data.Id)
            ?? throw Unreadable(LemonSqueezyOperations.RefundOrder);
    }

    public async Task<LemonSqueezyStore?> GetStoreAsync(string storeId, CancellationToken ct)
    {
        try
        {
            LemonSqueezyResourceWire<LemonSqueezyStoreAttributesWire> data = Read<LemonSqueezyStoreAttributesWire>(
                await SendAsync(HttpMethod.Get, LemonSqueezyEndpoints.Store(storeId), LemonSqueezyOperations.GetStore, null, ct),
                LemonSqueezyRequests.StoresType,
                LemonSqueezyOperations.GetStore);

            return data.Attributes?.ToDomain(data.Id)
                ?? throw Unreadable(LemonSqueezyOperations.GetStore);
        }
        catch (LemonSqueezyApiException ex) when (ex.Kind == LemonSqueezyFailureKind.NotFound)
        {
            return null;
        }
    }

    public async Task<LemonSqueezyVariant?> GetVariantAsync(string variantId, CancellationToken ct)
    {
        try
        {
            LemonSqueezyResourceWire<LemonSqueezyVariantAttributesWire> data = Read<LemonSqueezyVariantAttributesWire>(
                await SendAsync(HttpMethod.Get, LemonSqueezyEndpoints.Variant(variantId), LemonSqueezyOperations.GetVariant, null, ct),
                LemonSqueezyRequests.VariantsType,
                LemonSqueezyOperations.GetVariant);

            return data.Attributes?.ToDomain(data.Id)
                ?? throw Unreadable(LemonSqueezyOperations.GetVariant);
        }
        catch (LemonSqueezyApiException ex) when (ex.Kind == LemonSqueezyFailureKind.NotFound)
        {
            return null;
        }
    }

    // No attribute object means no state to reconcile, so a response that does not
    // carry the resource it was asked for is a format defect, not an absent record.
    private static LemonSqueezyApiException Unreadable(string operation)
    {
        return new LemonSqueezyApiException(operation, LemonSqueezyFailureKind.Unreadable);
    }

    /// <summary>
    /// Malformed JSON gives null, and so does a literal null. Callers handle both as an unreadable
    /// answer.
    /// </summary>
    private static T? TryRead<T>(string text) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(text, LemonSqueezyJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // The type is checked because otherwise a differently shaped answer would reach
    // the reconciler as if it described the record that was asked for.
    private static LemonSqueezyResourceWire<TAttributes> Read<TAttributes>(
        string text,
        string expectedType,
        string operation) where TAttributes : class
    {
        LemonSqueezyResourceWire<TAttributes>? data =
            TryRead<LemonSqueezyDocumentWire<TAttributes>>(text)?.Data;

        // Example: asking for a checkout and getting data of type "orders" throws Unreadable, even
        // when the attributes would deserialize.
        if (data is null || data.Type != expectedType)
        {
            throw Unreadable(operation);
        }

        return data;
    }

    // Everything read out of the answer is folded into the exception here, under the
    // constraint that it is already bounded. A code outside the closed vocabularies
    // never becomes a property of it, so no later format step needs to escape anything.
    private async Task<string> SendAsync(
        HttpMethod method,
        string path,
        string operation,
        string? jsonBody,
        CancellationToken ct)
    {
        // The path already has its identifiers escaped by LemonSqueezyEndpoints. Nothing else is
        // escaped here.
        Uri uri = new(LemonSqueezyEndpoints.BaseAddress + path);
        using var request = new HttpRequestMessage(method, uri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonApiMediaType));
        request.Headers.Authorization = new AuthenticationHeaderValue(BearerScheme, _apiKey);

        if (jsonBody is not null)
        {
            // The JSON:API media type replaces the text/plain type that StringContent sets.
            request.Content = new StringContent(jsonBody, Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(JsonApiMediaType);
        }

        // Once the heading has come, reading the body can still fail, so the status is
        // kept for the fault that may follow.
        HttpStatusCode? status = null;

        // The plugin talks through the host's outbound policy.
        try
        {
            using HttpResponseMessage response = await _pluginHttp.SendAsync(_http, request, RequestTimeout, ct);
            // The status is recorded before the host check and the body read, so an Oversized or
            // Redirected fault that follows still carries it. Transport and Timeout faults never
            // carry it.
            status = response.StatusCode;
            // This runs before the body is read, so no bytes from a host other than the API origin
            // are ever read.
            PluginHttp.EnsureFinalHost(response, ApiOrigin);

            // The body is read on failure too, because Failure parses the error document out of
            // it.
            byte[] payload = await _pluginHttp.ReadBoundedAsync(response, MaxResponseBytes, RequestTimeout, ct);

            string text = Encoding.UTF8.GetString(payload);

            // Only 2xx returns text. Every other code goes through Failure and throws.
            return response.IsSuccessStatusCode
                ? text
                : throw Failure(operation, response.StatusCode, text);
        }
        catch (PluginHttpException fault)
        {
            throw Fault(operation, fault.Fault, status);
        }
    }

    private LemonSqueezyApiException Fault(string operation, PluginHttpFault fault, HttpStatusCode? status)
    {
        switch (fault)
        {
            case PluginHttpFault.Oversized:
                return new LemonSqueezyApiException(operation, LemonSqueezyFailureKind.TooLarge, status);

            case PluginHttpFault.Redirected:
                _logger.LogWarning("Lemon Squeezy {Operation} was answered from a host that was not called", operation);
                return new LemonSqueezyApiException(operation, LemonSqueezyFailureKind.RedirectedAway, status);

            case PluginHttpFault.Transport:
                _logger.LogWarning("Lemon Squeezy {Operation} could not reach Lemon Squeezy", operation);
                return new LemonSqueezyApiException(operation, LemonSqueezyFailureKind.Transport);

            case PluginHttpFault.Timeout:
                _logger.LogWarning("Lemon Squeezy {Operation} timed out", operation);
                return new LemonSqueezyApiException(operation, LemonSqueezyFailureKind.Timeout);

            default:
                // A fault member not handled above throws here, so a new PluginHttpFault value
                // needs its own case.
                throw new ArgumentOutOfRangeException(nameof(fault), fault, "Unknown plugin HTTP fault.");
        }
    }

    private LemonSqueezyApiException Failure(string operation, HttpStatusCode status, string text)
    {
        // Only the first error object is looked at. An empty, missing or unparseable error body
        // gives null for both title and pointer.
        LemonSqueezyErrorWire? first = TryRead<LemonSqueezyErrorDocumentWire>(text)?.Errors?.FirstOrDefault();

        // The closed vocabularies decided here instead of at every format call. Whatever
        // the answer was allowed to hold when this returns is already within them.
        string? title = LemonSqueezyErrorCodes.AcceptTitle(first?.Title);
        string? pointer = LemonSqueezyErrorCodes.AcceptPointer(first?.Source?.Pointer);

        // A 5xx means Lemon Squeezy itself failed. A 4xx without its own kind is a
        // refusal only when it is in the refusal set.
        LemonSqueezyFailureKind kind = (int)status >= 500 ? LemonSqueezyFailureKind.ServerError
            : status switch
            {
                HttpStatusCode.NotFound => LemonSqueezyFailureKind.NotFound,
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => LemonSqueezyFailureKind.Unauthorized,
                HttpStatusCode.TooManyRequests => LemonSqueezyFailureKind.RateLimited,
                _ => RefusalStatuses.Contains(status) ? LemonSqueezyFailureKind.Refused : LemonSqueezyFailureKind.UnexpectedStatus,
            };

        // Title and pointer may be null here. They are logged only after passing the accepted
        // lists.
        _logger.LogWarning(
            "Lemon Squeezy {Operation} answered HTTP {Status} {Title} {Pointer}",
            operation,
            (int)status,
            title,
            pointer);

        // Operation names passed to this method are always constants of LemonSqueezyOperations. Nothing
        // from the response reaches the exception except the status and the accepted values.
        return new LemonSqueezyApiException(operation, kind, status, title, pointer);
    }
}
