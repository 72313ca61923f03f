using System.Linq;
using System.Net;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Exceptions.Enums;
namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Exceptions;
/// <summary>
/// Failure of a Lemon Squeezy API call, classified by <see cref="Kind"/> and
/// carrying the HTTP status and the first error's title and pointer when known.
/// </summary>
internal sealed class LemonSqueezyApiException : LemonSqueezyCallException
{
    /// <summary>
    /// The base learns whether this failure proves the API did nothing. Only Refused, NotFound
    /// and Unauthorized do, so every other kind is reported as possibly applied.
    /// </summary>
    public LemonSqueezyApiException(
        string operation,
        LemonSqueezyFailureKind kind,
        HttpStatusCode? httpStatus = null,
        string? title = null,
        string? pointer = null)
        : base(BuildMessage(operation, kind, httpStatus, title, pointer), ProvesNothingWasDone(kind))
    {
        Kind = kind;
        HttpStatus = httpStatus;
        Title = title;
        Pointer = pointer;
    }

    public LemonSqueezyFailureKind Kind { get; }

    public HttpStatusCode? HttpStatus { get; }

    public string? Title { get; }

    public string? Pointer { get; }

    /// <summary>
    /// True when the API rejected the request outright, so no side effect can
    /// have happened on its end.
    /// </summary>
    private static bool ProvesNothingWasDone(LemonSqueezyFailureKind kind) =>
        kind is LemonSqueezyFailureKind.Refused
            or LemonSqueezyFailureKind.NotFound
            or LemonSqueezyFailureKind.Unauthorized;

    private static string BuildMessage(
        string operation,
        LemonSqueezyFailureKind kind,
        HttpStatusCode? httpStatus,
        string? title,
        string? pointer)
    {
        // Empty when no status is known; otherwise both the number and the enum name appear.
        var status = httpStatus is { } code ? $", HTTP {(int)code} {code}" : string.Empty;
        var details = string.Join(", ", new[] { title, pointer }.Where(part => !string.IsNullOrEmpty(part)));
        var suffix = details.Length == 0 ? string.Empty : " (" + details + ")";
        // Example: operation "create checkout", NotFound, 404, title "Missing" gives "Lemon
        // Squeezy create checkout failed: NotFound, HTTP 404 NotFound (Missing)."
        return $"Lemon Squeezy {operation} failed: {kind}{status}{suffix}.";
    }
}
