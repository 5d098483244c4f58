using System.Security.Cryptography;
using System.Text;

namespace GalvaLia.Reasoning.Io;

/// <summary>
/// The contract the fine-tuned adapter was trained against: the system prompt it reads and the
/// JSON answer it gives. The manifest records the prompt's hash so a changed prompt is caught
/// before an adapter works from instructions it never saw.
/// </summary>
public static class ModelContract
{
    public const string SystemPrompt =
        "You are GalvaLia's endpoint analyst. You read one window of Windows telemetry: a header line, " +
        "then one line per event. Judge only what the window shows; never cite a label or a window you were not shown. " +
        "Answer with one JSON object and nothing else: " +
        "{\"verdict\":\"malicious|suspicious|benign\",\"mitre_technique\":\"T####[.###] or none\"," +
        "\"confidence\":0.0-1.0,\"storyline\":\"one short paragraph\"}";

    /// <summary>Lowercase hex SHA-256 of the UTF-8 system prompt.</summary>
    public static string SystemPromptSha256() =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(SystemPrompt)));
}
