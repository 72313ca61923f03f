namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

using System.Linq;

/// <summary>
/// Shape rules for a value pasted into one of the two mode-dependent API-key settings. The
/// rule is deliberately loose: it rejects what demonstrably cannot be a key — too short,
/// too long, whitespace or control characters — and nothing more.
/// </summary>
internal static class LemonSqueezyApiKeys
{
    private const int MinLength = 16;
    private const int MaxLength = 8192;

    /// <summary>True when <paramref name="key"/> could be an API key: 16-8192 visible 7-bit characters.</summary>
    public static bool IsWellFormed(string key)
    {
        var length = key.Length;

        // The range excludes space, every control character below it, DEL and all non-ASCII. A
        // 15-character key fails, and a 16-character one passes.
        return length is >= MinLength and <= MaxLength && key.All(c => c > ' ' && c < 0x7F);
    }
}
