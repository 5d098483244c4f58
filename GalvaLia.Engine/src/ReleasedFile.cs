using System;
using System.IO;
using System.Text.Json.Serialization;

namespace GalvaLia.Engine;

// Quarantine releases. `kind` says what the release was (absent on old lines = restored); a declaration
// without a hash is by path.
public sealed record ReleasedFile(
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("by")] string By,
    [property: JsonPropertyName("detection_id")] string DetectionId,
    [property: JsonPropertyName("at")] DateTimeOffset At,
    [property: JsonPropertyName("kind")] string Kind = ReleasedFile.Restored)
{
    /// <summary>
    /// Default kind, so lines without kind deserialize as restored.
    /// </summary>
    public const string Restored = "restored";
    public const string DeclaredSafe = "declared_safe";

    [JsonIgnore]
    public bool IsDeclaration => string.Equals(Kind, DeclaredSafe, StringComparison.Ordinal);

    /// <summary>
    /// A declared-safe release with no hash applies by path; restored entries are never by-path.
    /// </summary>
    [JsonIgnore]
    public bool IsByPath => IsDeclaration && string.IsNullOrEmpty(Sha256);
}
