// Stand-in for the hosting panel's plugin SDK: the panel's outbound HTTP policy for plugins.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

public sealed class PluginHttpException(PluginHttpFault fault) : Exception($"The plugin's HTTP call failed: {fault}.")
{
    public PluginHttpFault Fault { get; } = fault;
}

public sealed class PluginHttp(TimeProvider time)
{
    /// <summary>Sends and returns once the headers are in; the caller's own cancellation stays a cancellation.</summary>
    public Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct) =>
        WithinAsync(token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token), timeout, ct);

    /// <summary>Throws Redirected unless the answered request went to the origin's scheme, host and port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri origin)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null
            || !string.Equals(final.Scheme, origin.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(final.Host, origin.Host, StringComparison.OrdinalIgnoreCase)
            || final.Port != origin.Port)
        {
            throw new PluginHttpException(PluginHttpFault.Redirected);
        }
    }

    /// <summary>The body's bytes; Oversized past maxBytes.</summary>
    public Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct) =>
        WithinAsync(
            async token =>
            {
                await using var body = await response.Content.ReadAsStreamAsync(token);
                using var buffer = new MemoryStream();
                var chunk = new byte[8192];
                int read;
                while ((read = await body.ReadAsync(chunk, token)) > 0)
                {
                    if (buffer.Length + read > maxBytes)
                    {
                        throw new PluginHttpException(PluginHttpFault.Oversized);
                    }

                    buffer.Write(chunk, 0, read);
                }

                return buffer.ToArray();
            },
            timeout,
            ct);

    private async Task<T> WithinAsync<T>(Func<CancellationToken, Task<T>> work, TimeSpan timeout, CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(timeout, time);
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await work(budget.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && timer.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout);
        }
        catch (Exception exception) when (!ct.IsCancellationRequested && exception is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.Transport);
        }
    }
}
