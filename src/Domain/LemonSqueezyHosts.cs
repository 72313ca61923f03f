using System.Diagnostics.CodeAnalysis;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>The Lemon Squeezy origins this plugin talks to or redirects customers towards.</summary>
internal static class LemonSqueezyHosts
{
    /// <summary>The Lemon Squeezy API the plugin talks to.</summary>
    public const string ApiHost = "api.lemonsqueezy.com";

    /// <summary>The Lemon Squeezy host a checkout URL lives on.</summary>
    private const string CheckoutDomain = ".lemonsqueezy.com";

    /// <summary>Whether a URL is a Lemon Squeezy checkout on a single store subdomain.</summary>
    public static bool IsCheckoutUrl([NotNullWhen(true)] string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        if (parsed.Scheme != Uri.UriSchemeHttps || !parsed.IsDefaultPort || parsed.UserInfo.Length > 0)
        {
            return false;
        }

        var host = parsed.Host;

        // Exactly one non-empty label must precede ".lemonsqueezy.com": "shop.lemonsqueezy.com"
        // passes, while "a.b.lemonsqueezy.com" and the API host do not.
        return host.EndsWith(CheckoutDomain, StringComparison.OrdinalIgnoreCase)
            && !host.Equals(ApiHost, StringComparison.OrdinalIgnoreCase)
            && host[..^CheckoutDomain.Length].Length > 0
            && !host[..^CheckoutDomain.Length].Contains('.');
    }
}
