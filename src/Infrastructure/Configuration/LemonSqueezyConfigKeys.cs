namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Configuration;

/// <summary>
/// The keys the plugin's settings are stored under. The API key, store and variant are kept
/// separately for each mode so switching modes never reads a value of the other one.
/// </summary>
internal static class LemonSqueezyConfigKeys
{
    /// <summary>The setting naming the mode the plugin is pointed at.</summary>
    public const string Mode = "mode";

    /// <summary>The currency's three-letter ISO code.</summary>
    public const string Currency = "currency";

    /// <summary>Bearer token the test-mode API calls are signed with.</summary>
    public const string TestApiKey = "test_api_key";

    /// <summary>Bearer token the live-mode API calls are signed with.</summary>
    public const string LiveApiKey = "live_api_key";

    /// <summary>The test-mode store's numeric id.</summary>
    public const string TestStoreId = "test_store_id";

    /// <summary>The live-mode store's numeric id.</summary>
    public const string LiveStoreId = "live_store_id";

    /// <summary>The test-mode variant's numeric id.</summary>
    public const string TestVariantId = "test_variant_id";

    /// <summary>The live-mode variant's numeric id.</summary>
    public const string LiveVariantId = "live_variant_id";

    /// <summary>The shared secret the store's webhook signs deliveries with.</summary>
    public const string WebhookSecret = "webhook_secret";
}
