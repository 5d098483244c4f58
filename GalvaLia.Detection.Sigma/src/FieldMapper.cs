using System.Net;

using GalvaLia.Common.Events;
using GalvaLia.Common.Platform;

namespace GalvaLia.Detection.Sigma;

/// <summary>
/// Bridges GalvaLia's normalised envelope onto the Sigma field-name surface.
///
/// It owns two decisions: which environment categories an event answers to
/// (routing), and how a named field is read from an envelope for a given
/// category (lookup). Lookup is total -- an unanswerable field resolves to
/// null, which is the catalogue's honest "missing is not false".
/// </summary>
public sealed class FieldMapper
{
    private readonly ProcessLineage _lineage;

    public FieldMapper(ProcessLineage lineage)
    {
        ArgumentNullException.ThrowIfNull(lineage);
        _lineage = lineage;
    }

    /// <summary>The Sysmon event id of FileCreate (<c>event_id 11</c>).</summary>
    public const int SysmonFileCreateEventId = 11;

    /// <summary>
    /// The categories an envelope belongs to, most specific first.
    ///
    /// A Sysmon event answers to the categories of its own event id and to
    /// nothing else: Sigma's Windows pipeline splits Sysmon by event id.
    /// </summary>
    public static IReadOnlyList<string> RouteCategories(EventEnvelope envelope)
    {
        return RouteCategories(envelope, sysmonFileCreatesLive: false);
    }

    /// <summary>Routing with the live-capture exclusion of Sysmon FileCreate (event 11).</summary>
    public static IReadOnlyList<string> RouteCategories(EventEnvelope envelope, bool sysmonFileCreatesLive)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // The first matching payload type decides, so one envelope never lands in categories from
        // two arms.
        return envelope.Payload switch
        {
            ProcessEventPayload process => ProcessLineage.IsStart(process.Operation)
                ? ["process_creation"] : [],
            RegistryEventPayload =>
                ["registry_set", "registry_add", "registry_event", "registry_delete"],
            ImageEventPayload => ["image_load"],
            WfpFlowEventPayload => ["network_connection"],
            FileEventPayload { Operation: var operation } file =>
                IsDelete(operation) ? ["file_delete", "file_event"]
                : !FileDisposition.MayCreate(file.Disposition) ? []
                : sysmonFileCreatesLive ? [] : ["file_event"],
            PowerShellEventPayload => ["ps_script", "ps_module"],
            SysmonEventPayload sysmon => sysmon.SysmonEventId switch
            {
                3 => ["network_connection"],
                8 => ["create_remote_thread"],
                10 => ["process_access"],
                SysmonFileCreateEventId => ["file_event"],
                12 or 13 or 14 => ["registry_set", "registry_add", "registry_event", "registry_delete"],
                _ => [],
            },
            _ => [],
        };
    }

    /// <summary>The seam the rule compiler is given, bound to one envelope and category.</summary>
    public Func<string, string?> CreateLookup(EventEnvelope envelope, string category)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(category);
        // The cache belongs to this one closure and has no lock, so a lookup must not be shared
        // across threads. Null results are cached too, so a miss is resolved only once per field.
        Dictionary<string, string?> cache = new(StringComparer.OrdinalIgnoreCase);
        return field =>
        {
            if (cache.TryGetValue(field, out string? hit)) return hit;
            string? resolved = Resolve(envelope, category, field);
            cache[field] = resolved;
            return resolved;
        };
    }

    private string? Resolve(EventEnvelope envelope, string category, string field)
    {
        // Pass-through categories read Sysmon data verbatim; a missing key is null, with no
        // lineage fallback.
        if (SigmaFieldCatalogue.IsSysmonPassThrough(category) && envelope.Payload is SysmonEventPayload raw)
            return raw.Data.TryGetValue(field, out string? value) ? value : null;

        // Sysmon FileCreate (event 11) arrives as a Sysmon envelope, not FileEventPayload.
        if (envelope.Payload is SysmonEventPayload sysmonFileCreate &&
            sysmonFileCreate.SysmonEventId == SysmonFileCreateEventId)
        {
            // An empty recorded value counts as absent and drops through to the lineage, not
            // returned as an empty string.
            if (sysmonFileCreate.Data.TryGetValue(field, out string? recorded) && !string.IsNullOrEmpty(recorded))
                return Is(field, "TargetFilename") || Is(field, "Image") ? NormalisePath(recorded) : recorded;

            // Fields the Sysmon record does not carry are enriched from the
            // process lineage.
            return ResolveFromLineage(envelope, field);
        }

        // Payload fields come first, then image enrichment, then lineage; the first non-null
        // answer wins, so an empty string from the payload still stops the chain.
        string? categorySpecific = ResolveCategorySpecific(envelope, field);
        if (categorySpecific is not null) return categorySpecific;

        return ResolveEnrichment(envelope.Payload, field)
            // What the payload does not carry falls back to the process lineage.
            ?? ResolveFromLineage(envelope, field);
    }

    private static string? ResolveCategorySpecific(EventEnvelope envelope, string field) =>
        envelope.Payload switch
        {
            ProcessEventPayload process when Is(field, "Image") => NormalisePath(ImageOf(process)),
            ProcessEventPayload process when Is(field, "CommandLine") => process.CommandLine,
            ProcessEventPayload process when Is(field, "User") => process.UserName,
            ProcessEventPayload process when Is(field, "ProcessId") => Int(process.ProcessId),
            ProcessEventPayload process when Is(field, "ParentProcessId") => Int(process.ParentProcessId),

            // Sysmon's own registry naming.
            RegistryEventPayload registry when Is(field, "TargetObject") =>
                string.IsNullOrEmpty(registry.ValueName) ? registry.KeyPath : registry.KeyPath + "\\" + registry.ValueName,
            RegistryEventPayload registry when Is(field, "Details") => registry.ValueData,
            RegistryEventPayload registry when Is(field, "EventType") => registry.Operation,
            RegistryEventPayload registry when Is(field, "EventID") => RegistryEventId(registry.Operation),

            ImageEventPayload image when Is(field, "ImageLoaded") => NormalisePath(image.ImagePath),

            FileEventPayload file when Is(field, "TargetFilename") => NormalisePath(file.Path),

            PowerShellEventPayload powerShell when Is(field, "ScriptBlockText")
                || Is(field, "ContextInfo") || Is(field, "Payload") => powerShell.ScriptBlockSummary,

            WfpFlowEventPayload flow when Is(field, "DestinationIp") => DecodeAddress(flow.RemoteAddress, flow.IpVersion),
            WfpFlowEventPayload flow when Is(field, "SourceIp") => DecodeAddress(flow.LocalAddress, flow.IpVersion),
            WfpFlowEventPayload flow when Is(field, "DestinationPort") => Int(flow.RemotePort),
            WfpFlowEventPayload flow when Is(field, "SourcePort") => Int(flow.LocalPort),
            WfpFlowEventPayload flow when Is(field, "Protocol") => Protocol(flow.Protocol),
            WfpFlowEventPayload flow when Is(field, "Initiated") => flow.Direction == 0 ? "true" : "false",

            _ => null,
        };

    private static string? ResolveEnrichment(EventPayload payload, string field)
    {
        ImageEnrichment? enrichment = payload switch
        {
            ProcessEventPayload process => process.Enrichment,
            FileEventPayload file => file.Enrichment,
            ImageEventPayload image => image.Enrichment,
            _ => null,
        };
        if (enrichment is null) return null;

        if (Is(field, "OriginalFileName")) return enrichment.OriginalFileName;
        if (Is(field, "Description")) return enrichment.Description;
        if (Is(field, "Product")) return enrichment.Product;
        if (Is(field, "Company")) return enrichment.Company;
        // Any signing state other than Signed or Unsigned stays null, so a rule testing Signed
        // neither matches nor fails on it.
        if (Is(field, "Signed")) return enrichment.Signing switch
        {
            SignatureState.ValidlySigned => "true",
            SignatureState.NotValidlySigned => "false",
            _ => null,
        };
        // The hash is upper-cased so 'ab12' is returned as 'SHA256=AB12'.
        if (Is(field, "Hashes")) return enrichment.Sha256 is null ? null : "SHA256=" + enrichment.Sha256.ToUpperInvariant();
        if (Is(field, "sha256")) return enrichment.Sha256?.ToUpperInvariant();

        return null;
    }

    private string? ResolveFromLineage(EventEnvelope envelope, string field)
    {
        // With no recorded or queryable owner, every image/parent field is a
        // genuine miss.
        int? processId = OwningProcessId(envelope.Payload);
        // ProcessId is answered from the payload itself, even when the lineage no longer knows the
        // process.
        if (processId is null) return null;
        if (Is(field, "ProcessId")) return Int(processId.Value);

        ProcessInfo? process = _lineage.Resolve(processId.Value);
        if (process is null) return null;

        if (Is(field, "Image")) return NormalisePath(ImageOf(process.Value));
        if (Is(field, "CommandLine")) return process.Value.CommandLine;
        if (Is(field, "User")) return process.Value.User;
        if (Is(field, "ParentProcessId")) return Int(process.Value.ParentProcessId);

        if (Is(field, "ParentImage") || Is(field, "ParentCommandLine"))
        {
            // Parent fields cost a second lineage lookup, and a parent missing from the lineage
            // yields null, not the child's values.
            ProcessInfo? parent = _lineage.Resolve(process.Value.ParentProcessId);
            if (parent is null) return null;
            return Is(field, "ParentImage") ? NormalisePath(ImageOf(parent.Value)) : parent.Value.CommandLine;
        }

        return null;
    }

    // The verified on-disk image path when known, the image name otherwise.
    private static string? ImageOf(ProcessEventPayload process) =>
        process.PathSource == ImagePathSource.Kernel && !string.IsNullOrWhiteSpace(process.ImagePath)
            ? process.ImagePath
            : process.ImageName;

    /// <summary>
    /// An empty kernel path is treated as unknown, falling back to the recorded image.
    /// </summary>
    private static string? ImageOf(ProcessInfo process) =>
        process.KernelImagePath is { Length: > 0 } kernel ? kernel : process.Image;

    private static int? OwningProcessId(EventPayload payload) => payload switch
    {
        ProcessEventPayload process => process.ProcessId,
        RegistryEventPayload registry => registry.ProcessId,
        ImageEventPayload image => image.ProcessId,
        FileEventPayload file => file.ProcessId,
        PowerShellEventPayload powerShell => powerShell.ProcessId,
        WfpFlowEventPayload flow => flow.ProcessId,
        SysmonEventPayload sysmon => sysmon.ProcessId,
        _ => null,
    };

    /// <summary>
    /// Operations not listed map to null, not to a guessed event id.
    /// </summary>
    private static string? RegistryEventId(string operation) => operation.ToLowerInvariant() switch
    {
        "create" or "delete" => "12",
        "set" or "setvalue" => "13",
        "rename" => "14",
        _ => null,
    };

    private static string? DecodeAddress(byte[]? address, int ipVersion)
    {
        if (address is null || address.Length == 0) return null;
        try
        {
            // Only the first 4 or 16 bytes are used, so longer buffers still decode; any version
            // other than 4 is treated as IPv6, and a short buffer is null.
            if (ipVersion == 4) return address.Length >= 4 ? new IPAddress(address.AsSpan(0, 4).ToArray()).ToString() : null;
            return address.Length >= 16 ? new IPAddress(address.AsSpan(0, 16).ToArray()).ToString() : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static string? Protocol(int protocol) => protocol switch
    {
        1 => "icmp",
        6 => "tcp",
        17 => "udp",
        58 => "icmpv6",
        _ => null,
    };

    /// <summary>
    /// Normalises a path to the native separator form Sigma <c>|re|i</c>
    /// anchors depend on (raw filesystem recovery can carry <c>/</c>), and
    /// restores the leading root separator a <c>\\?\</c>-prefix strip may
    /// have removed (rule anchors are written as <c>\Users\…</c>).
    /// </summary>
    internal static string? NormalisePath(string? value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        string normalised = value.Replace('/', '\\');
        // A value with no separator gets a leading one, so 'Users/a' becomes 'Users\a' but
        // 'cmd.exe' becomes '\cmd.exe'.
        return normalised.Contains('\\') ? normalised : '\\' + normalised;
    }

    private static bool Is(string field, string name) => field.Equals(name, StringComparison.OrdinalIgnoreCase);
    private static string Int(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static bool IsDelete(string operation) =>
        operation.Equals("delete", StringComparison.OrdinalIgnoreCase)
        || operation.Equals("remove", StringComparison.OrdinalIgnoreCase);
}

/// <summary>What the pipeline knows about one process; any part may be unknown, never guessed.</summary>
public readonly record struct ProcessInfo(string? Image, string? CommandLine, string? User, int ParentProcessId,
    string? KernelImagePath = null);
