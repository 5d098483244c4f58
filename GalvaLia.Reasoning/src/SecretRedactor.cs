using System.Text.RegularExpressions;

namespace GalvaLia.Reasoning;

/// <summary>
/// Redacts potential credentials and private key blocks from text. Regex-based.
/// </summary>
public static partial class SecretRedactor
{
    public const string Replacement = "«REDACTED-SECRET»";

    // key/value secret assignments: password=..., api_key: ..., token="..."
    [GeneratedRegex(@"(?i)\b((?:password|passwd|pwd|secret|token|api[_-]?key|client[_-]?secret)\s*[=:]\s*)(""[^""]*""|'[^']*'|\S+)")]
    private static partial Regex SecretAssignmentRegex();

    // CLI switches followed by a value: --password value, /pwd:value, -token=value
    [GeneratedRegex(@"(?i)((?:-{1,2}|/)(?:password|passwd|pwd|secret|token|api[_-]?key)[ :=]\s*)(""[^""]*""|'[^']*'|\S+)")]
    private static partial Regex CommandLineSecretRegex();

    // AWS access key id
    [GeneratedRegex(@"\bAKIA[0-9A-Z]{16}\b")]
    private static partial Regex AwsAccessKeyIdRegex();

    // PEM private key blocks
    [GeneratedRegex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?-----END [A-Z ]*PRIVATE KEY-----")]
    private static partial Regex PrivateKeyBlockRegex();

    public static string Redact(string? text)
    {
        // Null comes back as an empty string, so callers always get a non-null result.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // Private key blocks go first, so each whole multi-line block becomes one token before the
        // line-based passes can split it. The "password=" prefix is then matched by the assignment
        // pass, which rewrites it to the same text.
        var s = PrivateKeyBlockRegex().Replace(text, $"password={Replacement}");
        s = AwsAccessKeyIdRegex().Replace(s, $"password={Replacement}");
        s = SecretAssignmentRegex().Replace(s, m => m.Groups[1].Value + Replacement);
        s = CommandLineSecretRegex().Replace(s, m => m.Groups[1].Value + Replacement);
        return s;
    }

    /// <summary>
    /// True only when redaction changes the text. Text that already reads
    /// "password=«REDACTED-SECRET»" stays unchanged and reports false.
    /// </summary>
    public static bool ContainsSecret(string? text) => !string.IsNullOrEmpty(text) && Redact(text) != text;
}
