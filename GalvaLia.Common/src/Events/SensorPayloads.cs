using System;
using System.Text.Json.Serialization;

namespace GalvaLia.Common.Events;

/// <summary>
/// Static metadata about the binary behind an image path, resolved by the
/// service (Authenticode + version resource). Present only when the
/// originating driver supplied a path and the service could stat it.
/// </summary>
/// <param name="OriginalFileName">The image's original filename from its manifest/version
/// resource, independent of how the process renamed itself on disk.</param>
/// <param name="Description">Friendly description from the version resource
/// (e.g., "Windows PowerShell"); distinct from <paramref name="Product" />.</param>
/// <param name="Product">Product name from the version resource.</param>
/// <param name="Company">Vendor string from the version resource.</param>
/// <param name="Sha256">Lowercase hex SHA-256 of the file on disk. Present for whatever
/// image triggered the event, clean or not - it is what allows a detection to be
/// correlated with a later appearance of the same binary and what a VirusTotal
/// submission is keyed on. Null only when the file could not be opened.</param>
/// <param name="Signing">Whether the file's signature, if any, is trusted, resolved
/// through WinVerifyTrust. Distinct from <paramref name="Company" /> presence - an
/// unsigned binary often carries whatever version-resource strings its author found
/// convenient, and a signature names a verified publisher.</param>
public sealed record ImageEnrichment(
    string OriginalFileName,
    string Description,
    string Product,
    string Company,
    string? Sha256,
    Platform.SignatureState Signing = Platform.SignatureState.Unknown)
{
    /// <summary>
    /// Short keys keep each event compact; the key, not the C# name, is the wire contract. Renaming
    /// a property is safe, but changing the string breaks existing readers.
    /// </summary>
    [JsonPropertyName("orig")]
    public string OriginalFileName { get; init; } = OriginalFileName;

    [JsonPropertyName("desc")]
    public string Description { get; init; } = Description;

    [JsonPropertyName("prod")]
    public string Product { get; init; } = Product;

    [JsonPropertyName("comp")]
    public string Company { get; init; } = Company;

    /// <summary>
    /// Each property is re-declared from its positional parameter only so it can carry a
    /// JsonPropertyName attribute. The "= Sha256" initializer is what copies the constructor
    /// argument in, so dropping it would leave the property at its default.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; init; } = Sha256;

    /// <summary>
    /// The parameter defaults to Unknown, so an enrichment built without a signature result still
    /// serializes a defined value rather than a missing one.
    /// </summary>
    [JsonPropertyName("sig")]
    public Platform.SignatureState Signing { get; init; } = Signing;
}

/// <summary>
/// Process creation and termination events.
/// </summary>
/// <param name="ProcessId">The process the event is about: the created process for
/// <c>ProcessCreate</c>, the exiting process for <c>ProcessExit</c>.</param>
/// <param name="ParentProcessId"><c>0</c> for exit events.</param>
/// <param name="Operation">One of <see cref="Operations.ProcessCreate" /> or <see cref="Operations.ProcessTerminate" />.</param>
/// <param name="ImageName">Image file name with its extension, e.g. "babelz.exe".</param>
/// <param name="CommandLine">Empty for exit events.</param>
/// <param name="UserName"><c>DOMAIN\User</c> of the process token; <c>NT AUTHORITY\SYSTEM</c>
/// for processes running as the SYSTEM account, rather than leaving the field empty.</param>
/// <param name="ImagePath">Full image path when known. Null when the driver did not
/// supply one and resolution failed.</param>
/// <param name="PathSource">Origin of <paramref name="ImagePath" />.</param>
/// <param name="Enrichment">Static metadata about the image binary. Null when the
/// path could not be statted at event time (the file may have been deleted or renamed
/// between the driver's notification and the service's resolution).</param>
public sealed record ProcessEventPayload(
    int ProcessId,
    int ParentProcessId,
    string Operation,
    string? ImageName,
    string? CommandLine,
    string UserName,
    int SessionId,
    string? ImagePath = null,
    ImagePathSource PathSource = ImagePathSource.None,
    ImageEnrichment? Enrichment = null) : EventPayload
{
    /// <summary>
    /// "pid" and "op" carry the same meaning and key across the process, file and registry
    /// payloads. Keep them aligned so a consumer can read them without first knowing the payload
    /// type.
    /// </summary>
    [JsonPropertyName("pid")]
    public int ProcessId { get; init; } = ProcessId;

    /// <summary>
    /// For ProcessExit events this is 0, so 0 here does not point to a real parent.
    /// </summary>
    [JsonPropertyName("ppid")]
    public int ParentProcessId { get; init; } = ParentProcessId;

    [JsonPropertyName("op")]
    public string Operation { get; init; } = Operation;

    [JsonPropertyName("name")]
    public string? ImageName { get; init; } = ImageName;

    [JsonPropertyName("cmd")]
    public string? CommandLine { get; init; } = CommandLine;

    /// <summary>
    /// The SYSTEM account is written out as "NT AUTHORITY\SYSTEM" rather than left empty. An empty
    /// value therefore does not mean SYSTEM.
    /// </summary>
    [JsonPropertyName("user")]
    public string UserName { get; init; } = UserName;

    [JsonPropertyName("session")]
    public int SessionId { get; init; } = SessionId;

    [JsonPropertyName("path")]
    public string? ImagePath { get; init; } = ImagePath;

    /// <summary>
    /// This defaults to ImagePathSource.None when the path is absent. A consumer should read it
    /// together with "path" rather than on its own.
    /// </summary>
    [JsonPropertyName("psrc")]
    public ImagePathSource PathSource { get; init; } = PathSource;

    [JsonPropertyName("enrich")]
    public ImageEnrichment? Enrichment { get; init; } = Enrichment;
}

/// <summary>
/// Canonical lowercase forms of the NT <c>FILE_CREATE_DISPOSITION</c> a minifilter's
/// pre-create callback carries. Lower-cased words rather than a numeric code keep a log
/// or detection rule reading straight; the raw NT value is never written to the wire.
/// </summary>
public static class FileDisposition
{
    /// <summary>
    /// These strings are the wire values compared by MayCreate and by any consumer. Renaming one
    /// changes the serialized form and breaks readers that match on the old word.
    /// </summary>
    public const string Supersede = "supersede";
    public const string Open = "open";
    public const string Create = "create";
    public const string OpenIf = "open_if";
    public const string Overwrite = "overwrite";
    public const string OverwriteIf = "overwrite_if";

    /// <summary>
    /// Maps the NT create disposition, 0 through 5, to its wire word, e.g. 3 becomes "open_if". Any
    /// other value, negative or above 5, yields null rather than throwing, so a caller storing the
    /// result gets an omitted "disp" key instead of a failed event.
    /// </summary>
    public static string? FromNt(int value) => value switch
    {
        0 => Supersede,
        1 => Open,
        2 => Create,
        3 => OpenIf,
        4 => Overwrite,
        5 => OverwriteIf,
        _ => null,
    };

    /// <summary>
    /// Whether a minifilter-observed disposition could have produced a newly created file.
    /// Only pure <c>open</c> rules that out; every other disposition, and a missing or
    /// unknown value, is treated as possibly creating one.
    /// </summary>
    public static bool MayCreate(string? disposition) =>
        !string.Equals(disposition, Open, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Filesystem operations the minifilter reports. <paramref name="Path" /> is always a
/// full NT path (<c>\Device\HarddiskVolume3\...</c>, <c>\Device\Mup\...</c> for UNC, or
/// a redirector path). Canonical event type.
/// </summary>
/// <param name="ProcessId">The process that performed the operation.</param>
/// <param name="Operation">One of <see cref="Operations.FileCreate" />, <see cref="Operations.FileWrite" />, or
/// <see cref="Operations.FileExecute" />.</param>
/// <param name="Path">Full NT path of the file.</param>
/// <param name="Enrichment">For file execution, identity of the opened image.
/// <c>file_create</c> is intentionally not enriched to avoid statting every created file.</param>
/// <param name="Disposition">Only set on <c>file_create</c>: one of the
/// <see cref="FileDisposition" /> values. Omitted from the wire form when null.</param>
public sealed record FileEventPayload(
    int ProcessId,
    string Operation,
    string Path,
    ImageEnrichment? Enrichment = null,
    string? Disposition = null) : EventPayload
{
    [JsonPropertyName("pid")]
    public int ProcessId { get; init; } = ProcessId;

    [JsonPropertyName("op")]
    public string Operation { get; init; } = Operation;

    /// <summary>
    /// This is a full NT device path, not a drive-letter path. Matching against "C:\..." style
    /// strings will not hit.
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; init; } = Path;

    [JsonPropertyName("enrich")]
    public ImageEnrichment? Enrichment { get; init; } = Enrichment;

    /// <summary>
    /// Only this property is skipped when null. Every other nullable field in these records,
    /// including "enrich" here and "data" on registry events, is written as an explicit JSON null,
    /// so a reader should accept both a missing key and a null value.
    /// </summary>
    [JsonPropertyName("disp")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Disposition { get; init; } = Disposition;
}

/// <summary>
/// Registry operations the driver reports, attributed to the requesting process.
/// <paramref name="KeyPath" /> is a full NT hive path (<c>\REGISTRY\MACHINE\...</c> or
/// <c>\REGISTRY\USER\&lt;sid&gt;\...</c>); <paramref name="ValueName" /> is null for
/// operations that don't target a specific value (<c>registry_delete_key</c>,
/// key-level <c>registry_rename</c>).
/// </summary>
/// <param name="Operation">One of <see cref="Operations.RegistrySetValue" />,
/// <see cref="Operations.RegistryRenameValue" />, <see cref="Operations.RegistryDeleteKey" />, or
/// <see cref="Operations.RegistryDeleteValue" />.</param>
/// <param name="ValueData">The inline payload of a <see cref="Operations.RegistrySetValue" />
/// (<c>REG_SZ</c>, <c>REG_EXPAND_SZ</c>, <c>REG_BINARY</c>, <c>REG_DWORD</c>, or
/// <c>REG_QWORD</c>), formatted for human display - not the raw wire form - and capped at a
/// size the kernel-mode collector is willing to buffer and forward. Null for every other
/// operation, and null for a <c>REG_SZ</c>/<c>EXPAND_SZ</c>/<c>BINARY</c> value too large to
/// carry inline.</param>
public sealed record RegistryEventPayload(
    int ProcessId,
    string Operation,
    string KeyPath,
    string? ValueName,
    string? ValueData = null) : EventPayload
{
    [JsonPropertyName("pid")]
    public int ProcessId { get; init; } = ProcessId;

    [JsonPropertyName("op")]
    public string Operation { get; init; } = Operation;

    [JsonPropertyName("key")]
    public string KeyPath { get; init; } = KeyPath;

    /// <summary>
    /// This is null for key-level operations such as registry_delete_key, so a null value name is
    /// not the same as the default (unnamed) value.
    /// </summary>
    [JsonPropertyName("val")]
    public string? ValueName { get; init; } = ValueName;

    /// <summary>
    /// This is null for every operation other than set-value. It is also null for string or binary
    /// values too large to carry inline, so a null here on a set-value event does not mean the
    /// value was empty.
    /// </summary>
    [JsonPropertyName("data")]
    public string? ValueData { get; init; } = ValueData;
}
