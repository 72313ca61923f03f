// Stand-in for the hosting panel's plugin SDK: the key-value store the panel keeps for each plugin,
// with the panel's in-memory implementation.
namespace Hostpanel.Sdk.Plugins.Store;

public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    /// <summary>Whether a key went.</summary>
    Task<bool> RemoveAsync(string key, CancellationToken ct);
}

/// <summary>A store whose values expire.</summary>
public interface IPluginStoreAdvanced : IPluginStore
{
    Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct);

    /// <summary>Writes only when the key holds no live value; whether it wrote.</summary>
    Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct);

    Task<IReadOnlyList<string>> ListKeysAsync(string prefix, int limit, CancellationToken ct);
}

public static class PluginStoreLimits
{
    public static readonly TimeSpan MaxTimeToLive = TimeSpan.FromDays(30);

    public const int MaxKeys = 1000;
}

public sealed class PluginStoreQuotaException() : Exception("The plugin store holds the most keys it may.");

public sealed class InMemoryPluginStore(TimeProvider time) : IPluginStoreAdvanced
{
    private readonly Dictionary<string, (string Value, DateTimeOffset ExpiresAt)> _values = new(StringComparer.Ordinal);

    public Task<string?> GetAsync(string key, CancellationToken ct)
    {
        lock (_values)
        {
            return Task.FromResult(Live(key) ? _values[key].Value : null);
        }
    }

    public Task<bool> RemoveAsync(string key, CancellationToken ct)
    {
        lock (_values)
        {
            var live = Live(key);
            _values.Remove(key);
            return Task.FromResult(live);
        }
    }

    public Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct)
    {
        lock (_values)
        {
            Write(key, value, timeToLive);
        }

        return Task.CompletedTask;
    }

    public Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct)
    {
        lock (_values)
        {
            if (Live(key))
            {
                return Task.FromResult(false);
            }

            Write(key, value, timeToLive);
            return Task.FromResult(true);
        }
    }

    public Task<IReadOnlyList<string>> ListKeysAsync(string prefix, int limit, CancellationToken ct)
    {
        lock (_values)
        {
            IReadOnlyList<string> keys = _values.Keys
                .Where(key => key.StartsWith(prefix, StringComparison.Ordinal) && Live(key))
                .Order(StringComparer.Ordinal)
                .Take(limit)
                .ToList();
            return Task.FromResult(keys);
        }
    }

    private bool Live(string key) => _values.TryGetValue(key, out var entry) && time.GetUtcNow() < entry.ExpiresAt;

    private void Write(string key, string value, TimeSpan timeToLive)
    {
        if (!Live(key) && _values.Keys.Count(Live) >= PluginStoreLimits.MaxKeys)
        {
            throw new PluginStoreQuotaException();
        }

        _values[key] = (value, time.GetUtcNow() + timeToLive);
    }
}
