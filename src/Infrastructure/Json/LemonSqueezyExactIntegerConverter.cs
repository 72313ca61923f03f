/*
 * Converts a JSON value to a nullable long only when it is an integer that fits in Int64, and
 * yields null instead of throwing for anything else; writing is not supported.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Json;

internal sealed class LemonSqueezyExactIntegerConverter : JsonConverter<long?>
{
    public override long? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        // ParseValue consumes the whole value, even an object or array, so the reader is left past
        // it. The result is null for 12.5, "12" or 9223372036854775808.
        JsonElement element = document.RootElement;

        return element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out long value)
            ? value
            : null;
    }

    public override void Write(
        Utf8JsonWriter writer,
        long? value,
        JsonSerializerOptions options)
    {
        throw new NotSupportedException("This converter only reads.");
    }
}
