/*
 * Immutable records give each kind of event view its JSON shape, plus one record for the labels of
 * the adjacent window. The JsonPropertyName attributes fix the keys System.Text.Json reads and
 * writes, so renaming a C# property keeps the format while editing an attribute string changes it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaLia.Reasoning.Schema;

/// <summary>Per-kind event views.</summary>
public sealed record RegistryView(
    [property: JsonPropertyName("op")] string Op,
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("value")] string Value);
/// <summary>
/// The JSON key "signed" differs from the property name Signing, and because that parameter
/// defaults to null, deserialization leaves it null when the key is absent.
/// </summary>
public sealed record ImageView(
    [property: JsonPropertyName("image")] string Image,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("base")] ulong Base,
    [property: JsonPropertyName("size")] ulong Size,
    [property: JsonPropertyName("signed")] string? Signing = null);
public sealed record PowerShellView(
    [property: JsonPropertyName("op")] string Op,
    [property: JsonPropertyName("script")] string Script);
/// <summary>
/// Ports are typed as int while addresses stay strings.
/// </summary>
public sealed record NetworkView(
    [property: JsonPropertyName("direction")] string Direction,
    [property: JsonPropertyName("proto")] string Proto,
    [property: JsonPropertyName("lport")] int Lport,
    [property: JsonPropertyName("rport")] int Rport,
    [property: JsonPropertyName("raddr")] string Raddr,
    [property: JsonPropertyName("laddr")] string Laddr,
    [property: JsonPropertyName("reason")] string Reason);
/// <summary>
/// Data holds the event's fields as string-to-string pairs keyed by Eid.
/// </summary>
public sealed record SysmonView(
    [property: JsonPropertyName("eid")] int Eid,
    [property: JsonPropertyName("data")] IReadOnlyDictionary<string, string> Data);
public sealed record InternalView(
    [property: JsonPropertyName("op")] string Op,
    [property: JsonPropertyName("msg")] string Msg);

/// <summary>Labels of the adjacent window — authoring context ONLY (no leak by construction).
/// Never appears in the prompt; the system prompt forbids citing it.</summary>
public sealed record WindowLabel(
    [property: JsonPropertyName("verdict")] string? Verdict,
    [property: JsonPropertyName("mitre_technique")] string? MitreTechnique,
    [property: JsonPropertyName("storyline")] string? Storyline);
