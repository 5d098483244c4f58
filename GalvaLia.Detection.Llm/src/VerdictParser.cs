using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
namespace GalvaLia.Detection.Llm;
#region VerdictParseFailure

/// <summary>Why a completion could not be turned into a verdict.</summary>
public enum VerdictParseFailure
{
    /// <summary>The completion parsed.</summary>
    None,

    /// <summary>The completion was empty or held no JSON object.</summary>
    NoJsonObject,

    /// <summary>The object was unterminated, not valid JSON, or not an object.</summary>
    MalformedJson,

    /// <summary>One or more required keys were absent.</summary>
    MissingKeys,

    /// <summary>The verdict was not one of the accepted values.</summary>
    InvalidVerdict,

    /// <summary>The confidence was not a number in [0,1].</summary>
    InvalidConfidence,
}
#endregion VerdictParseFailure

#region VerdictParseResult

/// <summary>The outcome of parsing one escalation completion.</summary>
/// <param name="Verdict">The structured judgement; <c>null</c> when the completion is unusable.</param>
/// <param name="Failure">Why the completion was unusable; <see cref="VerdictParseFailure.None"/> on success.</param>
/// <param name="Detail">A short, log-safe reason. The raw excerpt is truncated: a completion that failed to
/// parse is model output we do not want to log in full.</param>
public sealed record VerdictParseResult(ReasoningVerdict? Verdict, VerdictParseFailure Failure, string Detail)
{
    /// <summary>True when a verdict was produced.</summary>
    public bool Ok => Failure == VerdictParseFailure.None && Verdict is not null;
}
#endregion VerdictParseResult

/// <summary>
/// Parses the model's terse JSON completion into a <see cref="ReasoningVerdict"/>.
/// </summary>
public static class VerdictParser
{
    /// <summary>
    /// Only these three values are accepted. Any other value fails as InvalidVerdict and is never
    /// mapped to the nearest one.
    /// </summary>
    private static readonly HashSet<string> ValidVerdicts = new(StringComparer.OrdinalIgnoreCase)
    {
        "malicious",
        "benign",
        "suspicious",
    };

    /// <summary>Parses a completion. Never throws.</summary>
    public static VerdictParseResult Parse(string completion)
    {
        if (string.IsNullOrWhiteSpace(completion))
        {
            // Null, empty and whitespace-only completions all report NoJsonObject rather than
            // MalformedJson.
            return Fail(VerdictParseFailure.NoJsonObject, "the model returned nothing");
        }

        string trimmed = completion.Trim();

        // Extracted from the first '{' to the last '}', so text around the object does not stop the parse.
        int start = trimmed.IndexOf('{', StringComparison.Ordinal);
        if (start < 0)
        {
            return Fail(VerdictParseFailure.NoJsonObject, $"no JSON object in the completion. First 200 chars: {Excerpt(trimmed)}");
        }

        int end = trimmed.LastIndexOf('}');
        // LastIndexOf finds the last closing brace anywhere, so "}{" with no later closing brace
        // also lands here as unterminated.
        if (end <= start)
        {
            // An opening brace with no closing one is not a near-miss, it is a truncated completion.
            return Fail(VerdictParseFailure.MalformedJson, $"the JSON object is unterminated: an opening brace with no closing one, so the completion was cut off. Raise --max-tokens, or check the anti-prompts. Got: {Excerpt(trimmed[start..])}");
        }

        // Strict means the completion was exactly one object with no surrounding prose. For
        // example, "Answer: {...}" starts at index 8, so strict is false, but it still parses.
        bool strict = start == 0 && end == trimmed.Length - 1;
        string json = trimmed[start..(end + 1)];

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone copies the root out of the pooled document, so it stays valid after the using
            // block disposes the document that owns its memory.
            root = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            // The JsonException message goes into the detail, and the excerpt caps the model text
            // at 200 characters.
            return Fail(VerdictParseFailure.MalformedJson, $"{ex.Message}. Extracted: {Excerpt(json)}");
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return Fail(VerdictParseFailure.MalformedJson, $"root is {root.ValueKind}, expected an object");
        }

        // Every one of these four keys is required. A missing key is a contract failure, not a prompt to guess at.
        var missing = new List<string>();
        // TryGetProperty only checks that a key is present, so a key holding null still counts as
        // present here.
        foreach (string key in new[] { "verdict", "mitre_technique", "confidence", "storyline" })
        {
            if (!root.TryGetProperty(key, out _))
            {
                missing.Add(key);
            }
        }

        if (missing.Count > 0)
        {
            return Fail(VerdictParseFailure.MissingKeys, $"missing required key(s): {string.Join(", ", missing)}. Got: {Excerpt(json)}");
        }

        // A verdict that is not a JSON string is compared by its raw text, so a number or object
        // can only fail the lookup below.
        string verdict = (root.GetProperty("verdict").ValueKind == JsonValueKind.String
            ? root.GetProperty("verdict").GetString()
            : root.GetProperty("verdict").ToString()) ?? string.Empty;
        // The set ignores case, so "Malicious" passes here and is folded to lower case when the
        // verdict is built.
        if (!ValidVerdicts.Contains(verdict))
        {
            return Fail(VerdictParseFailure.InvalidVerdict, $"verdict '{verdict}' is not one of malicious, benign, suspicious");
        }

        // A JSON number is read as is; a string is accepted only if it holds a number in the invariant culture.
        JsonElement confidenceElement = root.GetProperty("confidence");
        double confidence;
        if (confidenceElement.ValueKind == JsonValueKind.Number)
        {
            confidence = confidenceElement.GetDouble();
        }
        else if (confidenceElement.ValueKind == JsonValueKind.String
            && double.TryParse(confidenceElement.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
        {
            confidence = parsed;
        }
        else
        {
            return Fail(VerdictParseFailure.InvalidConfidence, $"confidence is {confidenceElement.ValueKind}, expected a number in [0,1]");
        }

        // NaN fails both range comparisons, so it needs its own check. Bounds are inclusive, so 0
        // and 1 pass, and 1.5 is rejected rather than clamped.
        if (double.IsNaN(confidence) || confidence is < 0 or > 1)
        {
            return Fail(VerdictParseFailure.InvalidConfidence, $"confidence {confidence.ToString(CultureInfo.InvariantCulture)} is outside [0,1]");
        }

        string technique = (root.GetProperty("mitre_technique").ValueKind == JsonValueKind.String
            ? root.GetProperty("mitre_technique").GetString()
            : root.GetProperty("mitre_technique").ToString()) ?? "none";
        string storyline = (root.GetProperty("storyline").ValueKind == JsonValueKind.String
            ? root.GetProperty("storyline").GetString()
            : root.GetProperty("storyline").ToString()) ?? string.Empty;

        var verdictResult = new ReasoningVerdict(verdict.ToLowerInvariant(), technique, confidence, storyline, strict);

        return new VerdictParseResult(verdictResult, VerdictParseFailure.None, string.Empty);
    }

    private static VerdictParseResult Fail(VerdictParseFailure failure, string detail)
        => new(Verdict: null, failure, detail);

    /// <summary>
    /// 200 characters plus "..." gives at most 203 characters for any excerpt.
    /// </summary>
    private static string Excerpt(string text)
        => text.Length <= 200 ? text : text[..200] + "...";
}
