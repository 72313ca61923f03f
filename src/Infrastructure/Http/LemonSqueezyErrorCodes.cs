namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Http;

// Lemon Squeezy error bodies are JSON:API: an array of {status, title, detail, code,
// source.pointer} objects. This is what those fields can hold, and nothing else. The
// exception message, every log line and everything else reaching the host's security
// log is built from the accepted values, so a response cannot put a control character
// or an invented token into them.
internal static class LemonSqueezyErrorCodes
{
    /// <summary>
    /// Matching is ordinal. "not found" or "Not Found " are rejected exactly like an unknown title.
    /// </summary>
    private static readonly HashSet<string> Titles = new(StringComparer.Ordinal)
    {
        "Bad Request",
        "Unauthorized",
        "Forbidden",
        "Not Found",
        "Method Not Allowed",
        "Conflict",
        "Unprocessable Entity",
        "Too Many Requests",
        "Internal Server Error",
        "Bad Gateway",
        "Service Unavailable",
        "Gateway Timeout",
    };

    private static readonly HashSet<string> Pointers = new(StringComparer.Ordinal)
    {
        "/data/attributes/custom_price",
        "/data/attributes/expires_at",
        "/data/attributes/test_mode",
        "/data/attributes/product_options/name",
        "/data/attributes/product_options/redirect_url",
        "/data/attributes/product_options/enabled_variants",
        "/data/attributes/checkout_options/discount",
        "/data/attributes/checkout_options/locale",
        "/data/attributes/checkout_data/email",
        "/data/attributes/checkout_data/custom",
        "/data/attributes/amount",
        "/data/relationships/store",
        "/data/relationships/variant",
    };

    /// <summary>
    /// Anything outside the list, including null, comes back as null. The raw text is never passed
    /// on.
    /// </summary>
    public static string? AcceptTitle(string? title)
    {
        return title is not null && Titles.Contains(title) ? title : null;
    }

    /// <summary>
    /// Only these exact paths pass. An indexed or extended pointer such as
    /// "/data/attributes/amount/0" gives null.
    /// </summary>
    public static string? AcceptPointer(string? pointer)
    {
        return pointer is not null && Pointers.Contains(pointer) ? pointer : null;
    }
}
