/*
 * Image-load event payload, serialized to JSON under short names such as pid, name, path, base and
 * size.
 */
using System.Text.Json.Serialization;

using GalvaLia.Common.Events;

namespace GalvaLia.Common.Events;

/// <summary>
/// Enrichment defaults to null, so callers may leave it out when no extra image data exists.
/// </summary>
public sealed record ImageEventPayload(
    [property: JsonPropertyName("pid")] int ProcessId,
    [property: JsonPropertyName("name")] string ImageName,
    [property: JsonPropertyName("path")] string ImagePath,
    [property: JsonPropertyName("base")] ulong ImageBase,
    [property: JsonPropertyName("size")] ulong ImageSize,
    [property: JsonPropertyName("enrich")] ImageEnrichment? Enrichment = null) : EventPayload;
