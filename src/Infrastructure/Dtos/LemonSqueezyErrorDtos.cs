/*
 * Shapes for reading responses: a generic document whose "data" member wraps a single resource
 * with TAttributes attributes, and an error document listing errors that each have a title and an
 * optional source pointer.
 */
namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Dtos;

using System.Collections.Generic;
using System.Text.Json.Serialization;

internal sealed record LemonSqueezyDocumentWire<TAttributes>(
    [property: JsonPropertyName("data")] LemonSqueezyResourceWire<TAttributes> Data)
    where TAttributes : class;

internal sealed record LemonSqueezyErrorDocumentWire([property: JsonPropertyName("errors")] IReadOnlyList<LemonSqueezyErrorWire> Errors);

internal sealed record LemonSqueezyErrorWire(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("source")] LemonSqueezyErrorSourceWire? Source = null);

internal sealed record LemonSqueezyErrorSourceWire([property: JsonPropertyName("pointer")] string Pointer);
