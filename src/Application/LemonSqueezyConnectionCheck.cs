namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Application;

using System.Globalization;
using global::Hostpanel.Sdk.Plugins.Enums;
using global::Hostpanel.Sdk.Plugins.Lifecycle;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// What the plugin reports about its own connection - whether Lemon Squeezy
/// accepts the key, knows the configured store and variant, charges in the
/// configured currency, and how full the plugin's store is.
/// </summary>
internal sealed class LemonSqueezyConnectionCheck
{
    /// <summary>
    /// From which share of the host's keys the report warns.
    /// </summary>
    public const int WarnAtPercent = 80;

    /// <summary>
    /// Multiplying before dividing keeps the integer arithmetic exact: 1000 * 80 / 100 = 800 for
    /// WarnAtKeys. Taking 80 / 100 first would give 0.
    /// </summary>
    private const int WholePercent = 100;

    private readonly ILemonSqueezyApi _api;
    private readonly LemonSqueezyEnvironment _environment;
    private readonly long _variantId;
    private readonly LemonSqueezyOrderStore _orders;

    public LemonSqueezyConnectionCheck(
        ILemonSqueezyApi api,
        LemonSqueezyEnvironment environment,
        long variantId,
        LemonSqueezyOrderStore orders)
    {
        _api = api;
        _environment = environment;
        _variantId = variantId;
        _orders = orders;
    }

    /// <summary>
    /// What the person in charge of the plugin is warned at - less than the full 1,000 keys a
    /// plugin may keep, so there is still time to act before new keys are refused.
    /// </summary>
    public static int WarnAtKeys => 1000 * WarnAtPercent / WholePercent;

    public async Task<PluginStatusReport> CheckAsync(CancellationToken ct)
    {
        // The mode name is taken outside the try so that every report, including the failure ones,
        // can name the mode.
        var mode = LemonSqueezyModes.NameOf(_environment.Mode);

        try
        {
            // Asked of the ID the admin typed, not of a list the answer is
            // filtered out of - and the answer must carry that same ID.
            var storeId = _environment.StoreId.ToString(CultureInfo.InvariantCulture);
            var store = await _api.GetStoreAsync(storeId, ct);

            // A null answer and an answer for a different id both count as an unknown store. The
            // comparison is ordinal, so an id differing only in case does not pass.
            if (store == null || !store.IsFor(storeId))
            {
                return Unavailable($"Lemon Squeezy does not know the store of {mode} mode for this API key.");
            }

            // A store in another currency would charge amounts the plugin
            // does not count as paid.
            if (!string.Equals(store.Currency, _environment.Currency.Alpha, StringComparison.Ordinal))
            {
                // The comparison is ordinal, so a currency in other letter case or a store with no
                // currency counts as different.
                return Unavailable($"The store of {mode} mode does not charge in the currency set in the plugin, so no payment would be counted as paid.");
            }

            var variantId = _variantId.ToString(CultureInfo.InvariantCulture);
            // The variant is asked about only after the store and currency checks pass, so the
            // report names the first check that failed.
            var variant = await _api.GetVariantAsync(variantId, ct);

            if (variant == null || !variant.IsFor(variantId))
            {
                return Unavailable($"Lemon Squeezy does not know the variant of {mode} mode for this API key.");
            }
        }
        catch (LemonSqueezyCallException exception)
        {
            // Only LemonSqueezyCallException becomes an Unavailable report. Any other exception
            // leaves CheckAsync.
            return Unavailable($"Lemon Squeezy could not be asked: {exception.Message}");
        }

        // Store use is counted only after all three remote checks pass. It runs outside the try,
        // so a failure of CountAsync is not turned into a report here.
        return await ReportStoreUseAsync(mode, ct);
    }

    private static PluginStatusReport Unavailable(string detail) =>
        new PluginStatusReport(PluginHealth.Unavailable, detail);

    /// <summary>
    /// The key is correct, the store may still have run out: the plugin's
    /// ceiling is 1,000 keys, and a warning is given from
    /// <see cref="WarnAtKeys" /> on.
    /// </summary>
    private async Task<PluginStatusReport> ReportStoreUseAsync(string mode, CancellationToken ct)
    {
        var accepted = $"Lemon Squeezy accepted the API key, the store and the variant of {mode} mode.";
        var count = await _orders.CountAsync(ct);
        // This must stay equal to the 1000 in WarnAtKeys, or the warning and the message disagree.
        const int ceiling = 1000;

        // 799 keys reports Healthy and 800 reports Degraded. Both reports open with the accepted
        // message.
        return count >= WarnAtKeys
            ? new PluginStatusReport(
                PluginHealth.Degraded,
                $"{accepted} The plugin store holds {count} of the {ceiling} keys the host allows: "
                + "each payment attempt uses one for two days, each paid order one for thirty days and each refund one for thirty days. "
                + "When it is full no new order can be recorded and payers who paid are declined.")
            : new PluginStatusReport(PluginHealth.Healthy, $"{accepted} The plugin store holds {count} of the {ceiling} keys the host allows.");
    }
}
