namespace GalvaLia.Reasoning.Policy;

/// <summary>
/// What is redacted from free text (command lines, script blocks) before it enters a window.
/// <see cref="Disabled"/> passes text through; a policy with <see cref="RedactSecrets"/> runs
/// <see cref="SecretRedactor"/> over it.
/// </summary>
public sealed record RedactionPolicy(bool RedactSecrets)
{
    public static RedactionPolicy Disabled { get; } = new(false);

    /// <summary>The text as the window may carry it; null comes back as an empty string.</summary>
    public string Apply(string? text) => RedactSecrets ? SecretRedactor.Redact(text) : text ?? "";
}
