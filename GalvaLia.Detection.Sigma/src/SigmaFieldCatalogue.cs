namespace GalvaLia.Detection.Sigma;

/// <summary>
/// What this Sigma backend promises per log-source category. Anything
/// outside this is an incompatible rule, so the load report says
/// something concrete instead of "unsupported".
/// </summary>
public static class SigmaFieldCatalogue
{
    /// <summary>
    /// Case-insensitive, like every set here, so rule casing never affects support.
    /// </summary>
    public static readonly
        IReadOnlySet<string>
            SupportedCategories =
                new HashSet<string>(
                    [
                        "process_creation",
                        "registry_set",
                        "registry_add",
                        "registry_event",
                        "registry_delete",
                        "image_load",
                        "network_connection",
                        "file_event",
                        "file_delete",
                        "ps_script",
                        "ps_module",
                        "create_remote_thread",
                        "process_access",
                    ],
                    StringComparer.OrdinalIgnoreCase);

    public static readonly IReadOnlySet<string> SupportedModifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "contains",
        "startswith",
        "endswith",
        "re",
        "all",
        "windash",
        "cidr",
    };

    /// <summary>
    /// Checked before any category rule, so these fields are unsupported even in pass-through
    /// categories.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownUnsupportedFields =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Imphash", "md5", "sha1", "Signature", "SignatureStatus", "CurrentDirectory", "IntegrityLevel", "LogonId",
        };

    /// <summary>The fields every registry category reads.</summary>
    private static HashSet<string> RegistryFields() => Set("TargetObject", "EventType", "EventID", "Details");

    /// <summary>
    /// Fields taken from process lineage, accepted in every category listed in SupportedByCategory.
    /// </summary>
    private static readonly HashSet<string> LineageResolvable =
        Set("Image", "CommandLine", "User", "ProcessId", "ParentImage", "ParentCommandLine", "ParentProcessId");

    /// <summary>
    /// Enrichment fields, resolved only in the categories where
    /// <see cref="CarriesEnrichment"/> is true.
    /// </summary>
    private static readonly HashSet<string> EnrichmentFields = Set("OriginalFileName", "Description", "Product", "Company", "Hashes", "sha256", "Signed");

    /// <summary>
    /// Process_creation lists nothing of its own: its fields come from LineageResolvable and the
    /// enrichment set. Categories absent here, other than pass-through ones, support no field at
    /// all.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> SupportedByCategory = new(StringComparer.OrdinalIgnoreCase)
    {
        ["process_creation"] = Set(),
        ["registry_set"] = RegistryFields(),
        ["registry_add"] = RegistryFields(),
        ["registry_event"] = RegistryFields(),
        ["registry_delete"] = RegistryFields(),

        ["image_load"] = Set("ImageLoaded"),

        ["network_connection"] =
            Set("DestinationIp", "SourceIp", "DestinationPort", "SourcePort", "Protocol", "Initiated"),

        ["file_event"] = Set("TargetFilename"),
        ["file_delete"] = Set("TargetFilename"),

        ["ps_script"] = Set("ScriptBlockText", "ContextInfo", "Payload"),
        ["ps_module"] = Set("ScriptBlockText", "ContextInfo", "Payload"),
    };

    /// <summary>
    /// The categories where EnrichmentFields such as Hashes or Signed count as supported.
    /// </summary>
    public static bool CarriesEnrichment(string category) =>
        category.Equals("process_creation", StringComparison.OrdinalIgnoreCase)
        || category.Equals("image_load", StringComparison.OrdinalIgnoreCase)
        || category.Equals("file_event", StringComparison.OrdinalIgnoreCase)
        || category.Equals("file_delete", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Categories whose fields are taken as Sysmon delivers them: every field
    /// not known to be unsupported counts as supported there.
    /// </summary>
    public static bool IsSysmonPassThrough(string category) =>
        category.Equals("create_remote_thread", StringComparison.OrdinalIgnoreCase)
        || category.Equals("process_access", StringComparison.OrdinalIgnoreCase)
        || category.Equals("network_connection", StringComparison.OrdinalIgnoreCase)
        || category.StartsWith("registry_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every set built here compares case-insensitively.
    /// </summary>
    private static HashSet<string> Set(params string[] values) => new(values, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True when this (category, field) pair has a decode path: a field the
    /// category reads, one <see cref="LineageResolvable"/> resolves, or one of the
    /// <see cref="EnrichmentFields"/> in a category that carries enrichment.
    /// </summary>
    public static bool IsSupported(string category, string field)
    {
        ArgumentNullException.ThrowIfNull(category);
        ArgumentNullException.ThrowIfNull(field);
        // Order matters: known-unsupported wins, then pass-through, then the per-category table.
        if (KnownUnsupportedFields.Contains(field)) return false;
        // Pass-through accepts every field not excluded above, including names this backend never
        // lists.
        if (IsSysmonPassThrough(category)) return true;
        return SupportedByCategory.TryGetValue(category, out var fields) && (fields.Contains(field)
                || LineageResolvable.Contains(field)
                || (CarriesEnrichment(category) && EnrichmentFields.Contains(field)));
    }
}
