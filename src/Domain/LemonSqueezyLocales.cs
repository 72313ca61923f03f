namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>The checkout languages Lemon Squeezy accepts. Any other code must not be sent.</summary>
internal static class LemonSqueezyLocales
{
    /// <summary>Lemon Squeezy's documented language set — lowercase, with <c>zh-CN</c> mixed.</summary>
    private static readonly Dictionary<string, string> Supported = new[]
    {
        "bg", "hr", "cs", "da", "nl", "en", "et", "fil", "fi", "fr", "de", "el", "hu", "id",
        "it", "ja", "ko", "lv", "lt", "ms", "mt", "pl", "pt", "ro", "ru", "zh-CN", "sk", "sl",
        "es", "sv", "th", "tr", "vi",
    }.ToDictionary(code => code.ToLowerInvariant(), code => code, StringComparer.Ordinal);

    /// <summary>
    /// The checkout language for a client language, or none. An underscore is read as a
    /// hyphen, and a regional variant Lemon Squeezy does not take falls back to its base
    /// language. An unmatched language is left to Lemon Squeezy's store default rather than
    /// sent on as-is.
    /// </summary>
    public static string? For(string? language)
    {
        // Trimmed, hyphenated and lowercased first, so "PT_br " and "pt-BR" look up the same key.
        var normalised = language?.Trim().Replace('_', '-').ToLowerInvariant();

        if (string.IsNullOrEmpty(normalised))
        {
            return null;
        }

        // The dictionary value keeps the documented casing, so "zh_cn" returns "zh-CN".
        if (Supported.TryGetValue(normalised, out var supported))
        {
            return supported;
        }

        var dash = normalised.IndexOf('-');

        // Falls back to the part before the first hyphen, so "pt-br" yields "pt". dash > 0 stops a
        // leading hyphen from looking up an empty base.
        return dash > 0 && Supported.TryGetValue(normalised[..dash], out var baseCode)
            ? baseCode
            : null;
    }
}
