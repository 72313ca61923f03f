namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Configuration;

using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

/// <summary>
/// Reads and validates one store's configured values, including the mode-dependent
/// store, variant and key resolution.
/// </summary>
internal sealed class LemonSqueezySettings
{
    private const string DefaultCurrency = "USD";

    private readonly Func<string, string?> _read;

    public LemonSqueezySettings(Func<string, string?> read) => _read = read;

    /// <summary>Reads the configured mode, falling back to Test.</summary>
    public LemonSqueezyMode Mode()
    {
        var raw = Optional(LemonSqueezyConfigKeys.Mode);

        // Only an absent mode falls back to Test. A present but unrecognized value is rejected,
        // not treated as Test.
        return raw is null
            ? LemonSqueezyMode.Test
            : LemonSqueezyModes.Read(raw)
              ?? throw Rejected(LemonSqueezyRejection.SettingInvalid, LemonSqueezyConfigKeys.Mode);
    }

    /// <summary>Reads the configured currency. It is deliberately NOT a mode-dependent family.</summary>
    public LemonSqueezyCurrency Currency()
    {
        var alpha = Optional(LemonSqueezyConfigKeys.Currency) ?? DefaultCurrency;

        return LemonSqueezyCurrencies.FromAlpha(alpha)
               ?? throw Rejected(LemonSqueezyRejection.SettingInvalid, LemonSqueezyConfigKeys.Currency);
    }

    /// <summary>
    /// The effective environment: mode, the mode's store and the currency. Throws <see cref="LemonSqueezyRejectedException"/>
    /// with the offending setting's name.
    /// </summary>
    public LemonSqueezyEnvironment ConfiguredEnvironment()
    {
        var mode = Mode();

        // Arguments run left to right, so when several settings are bad, the store ID is named
        // before the currency.
        return new LemonSqueezyEnvironment(mode, StoreId(mode), Currency());
    }

    /// <summary>
    /// <see cref="ConfiguredEnvironment"/>, or null when a setting is missing or invalid.
    /// </summary>
    public LemonSqueezyEnvironment? TryEnvironment()
    {
        // Only rejections become null. Any other exception, including one thrown by the read
        // delegate, still propagates.
        try
        {
            return ConfiguredEnvironment();
        }
        catch (LemonSqueezyRejectedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Any mode other than Test reads the live settings family.
    /// </summary>
    public long StoreId(LemonSqueezyMode mode) => Number(mode == LemonSqueezyMode.Test
        ? LemonSqueezyConfigKeys.TestStoreId
        : LemonSqueezyConfigKeys.LiveStoreId);

    public long VariantId(LemonSqueezyMode mode) => Number(mode == LemonSqueezyMode.Test
        ? LemonSqueezyConfigKeys.TestVariantId
        : LemonSqueezyConfigKeys.LiveVariantId);

    /// <summary>
    /// Reads the API key for <paramref name="mode"/>, well-formed and distinct from the
    /// OTHER mode's.
    /// </summary>
    public string ApiKey(LemonSqueezyMode mode)
    {
        var setting = ApiKeySetting(mode);
        var key = Optional(setting) ?? throw Rejected(LemonSqueezyRejection.SettingMissing, setting);

        if (!LemonSqueezyApiKeys.IsWellFormed(key))
        {
            throw Rejected(LemonSqueezyRejection.SettingInvalid, setting);
        }

        // An absent other-mode key reads as null and never equals a present key, so configuring
        // only one mode passes. Both values are trimmed and compared ordinally, so keys differing
        // only in case count as distinct.
        if (string.Equals(Optional(ApiKeySetting(LemonSqueezyModes.Other(mode))), key, StringComparison.Ordinal))
        {
            throw Rejected(LemonSqueezyRejection.SameKeyForBothModes, setting);
        }

        return key;
    }

    /// <summary>
    /// The shared webhook signing secret. It exists once, so the distinctness rule does
    /// NOT apply to it.
    /// </summary>
    public string? WebhookSecret() => Optional(LemonSqueezyConfigKeys.WebhookSecret);

    /// <summary>The secret, or the naming rejection when the admin has not saved one.</summary>
    public string RequireWebhookSecret() => WebhookSecret()
                                            ?? throw Rejected(LemonSqueezyRejection.SettingMissing,
                                                LemonSqueezyConfigKeys.WebhookSecret);

    private static string ApiKeySetting(LemonSqueezyMode mode) => mode == LemonSqueezyMode.Test
        ? LemonSqueezyConfigKeys.TestApiKey
        : LemonSqueezyConfigKeys.LiveApiKey;

    private static LemonSqueezyRejectedException Rejected(LemonSqueezyRejection rejection, string setting) => new(
        rejection, setting);

    private long Number(string setting)
    {
        var raw = Optional(setting) ?? throw Rejected(LemonSqueezyRejection.SettingMissing, setting);

        return LemonSqueezyIdentifiers.ReadNumber(raw)
               ?? throw Rejected(LemonSqueezyRejection.SettingInvalid, setting);
    }

    /// <summary>The trimmed value, or null when absent.</summary>
    private string? Optional(string setting)
    {
        // The read delegate may return null. A whitespace-only value trims to empty and is treated
        // as missing, so it raises SettingMissing rather than SettingInvalid.
        var value = _read(setting)?.Trim();

        return string.IsNullOrEmpty(value) ? null : value;
    }
}
