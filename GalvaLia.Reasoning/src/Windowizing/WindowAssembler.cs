/*
 * Builds one reasoning window from a time-ordered group of event envelopes. Each envelope becomes
 * a WindowEvent carrying its offset from the first event, its process image from the lineage, and
 * one typed view chosen by payload kind. The same loop counts distinct PIDs, remote ports,
 * outbound flows, image loads and listed LOLBins into WindowStats. Private decoders turn numeric
 * source, direction, protocol, reason and raw address bytes into strings, and PowerShell script
 * text is cut to MaxScriptChars before redaction. The window id is hashed from host, root PID and
 * first timestamp, so the same group start always yields the same id.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GalvaLia.Common.Events;
using GalvaLia.Common.Platform;
using GalvaLia.Reasoning.Policy;
using GalvaLia.Reasoning.Schema;

namespace GalvaLia.Reasoning.Windowizing;

/// <summary>
/// Montowanie pojedynczego okna.
/// </summary>
public static class WindowAssembler
{
    /// <summary>Maksymalna długość skryptu PowerShella w oknie.</summary>
    public const int MaxScriptChars = 4096;

    /// <summary>Znacznik doklejany do obciętego skryptu.</summary>
    public const string ScriptCutMarker = "[...truncated...]";

    /// <summary>
    /// Lolbiny zliczane do <see cref="WindowStats.DistinctLolbins"/> (bez rozróżniania wielkości liter).
    /// </summary>
    public static readonly IReadOnlySet<string> Lolbins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "powershell.exe", "pwsh.exe", "cmd.exe", "wmic.exe", "rundll32.exe", "regsvr32.exe", "mshta.exe",
        "certutil.exe", "bitsadmin.exe", "cscript.exe", "wscript.exe", "msbuild.exe", "installutil.exe",
        "regasm.exe", "regsvcs.exe", "schtasks.exe", "at.exe", "sc.exe", "vssadmin.exe", "bcdedit.exe",
        "wbadmin.exe"
    };

    /// <summary>
    /// Składa okno z uporządkowanej w czasie grupy.
    /// </summary>
    public static ReasoningWindow Assemble(IReadOnlyList<EventEnvelope> group, int rootPid, ProcessLineage lineage,
                                           WindowProvenance provenance, RedactionPolicy redaction)
    {
        // The group is indexed directly, so it must hold at least one envelope; t0 and t1 are only
        // the span ends if the group is in time order.
        var t0 = group[0].Timestamp;
        var t1 = group[^1].Timestamp;
        // A missing host becomes an empty string, so the window and its id key always have a host
        // value.
        var host = group[0].HostName ?? string.Empty;

        var events = new List<WindowEvent>(group.Count);
        var pids = new HashSet<int>();
        var ports = new HashSet<int>();
        // Ordinal sorting gives the LOLBin list a stable order, and names are lowercased on
        // insert, so case variants of one binary collapse into one entry.
        var lolFound = new SortedSet<string>(StringComparer.Ordinal);
        int outbound = 0, imageLoads = 0;

        foreach (var env in group)
        {
            var dt = env.Timestamp - t0;
            // The offset is rounded to whole milliseconds with Math.Round's default to-even rule,
            // so 2.5 ms gives 2 and 3.5 ms gives 4; it is negative if an envelope predates t0.
            var tRel = (int)Math.Round(dt.TotalMilliseconds);
            var ev = BuildEvent(env, tRel, lineage, redaction);
            // PID 0 means the payload carries no process, so it is left out of the distinct PID
            // count.
            if (ev.Pid != 0) pids.Add(ev.Pid);

            switch (env.Payload)
            {
                case ProcessEventPayload p:
                    if (p.ImageName is { } img && Lolbins.Contains(img)) lolFound.Add(img.ToLowerInvariant());
                    break;
                case WfpFlowEventPayload w:
                    // Only direction code 0 counts as outbound; inbound and unknown codes are not
                    // counted.
                    if (DecodeDirection(w.Direction) == "outbound") outbound++;
                    var remote = w.RemotePort;
                    // Remote port 0 is not counted as a distinct port.
                    if (remote != 0) ports.Add(remote);
                    break;
                case ImageEventPayload:
                    imageLoads++;
                    break;
            }
            events.Add(ev);
        }

        var stats = new WindowStats(events.Count, pids.Count, outbound, ports.Count, imageLoads, lolFound.ToList());
        // The anchor's image is looked up in the lineage by the root PID passed in, not taken from
        // any event.
        var anchor = new WindowAnchor(rootPid, lineage.ImageOf(rootPid));

        return new ReasoningWindow(WindowId(host, rootPid, t0), host, Iso(t0), Iso(t1), anchor, provenance, stats, events,
                                   null, null);
    }

    /// <summary>
    /// Creates the common fields with every view slot null, then fills only the view that matches
    /// the payload type; a payload that matches no case keeps all views null.
    /// </summary>
    private static WindowEvent BuildEvent(EventEnvelope env, int tRel, ProcessLineage lineage, RedactionPolicy redaction)
    {
        var pid = PidOf(env.Payload);
        // The image lookup is skipped for PID 0, so such events carry a null image.
        var image = pid != 0 ? lineage.ImageOf(pid) : null;

        var ev = new WindowEvent(
            env.Sequence, tRel,
            env.Category.ToString().ToLowerInvariant(),
            DecodeSource(env.Source),
            env.Severity.ToString().ToLowerInvariant(),
            pid, image,
            null, null, null, null,
            null, null, null, null);

        switch (env.Payload)
        {
            case ProcessEventPayload p:
                // Only the command line goes through redaction; user name and paths are copied
                // unchanged.
                ev = ev with
                {
                    Process = new ProcessView(p.ParentProcessId, p.Operation, p.ImageName, redaction.Apply(p.CommandLine),
                                              p.UserName, p.SessionId, p.ImagePath, p.Enrichment?.OriginalFileName)
                };
                break;

            case FileEventPayload p:
                ev = ev with { File = new FileView(p.Operation, p.Path) };
                break;

            case RegistryEventPayload p:
                ev = ev with { Registry = new RegistryView(p.Operation, p.KeyPath, p.ValueName) };
                break;

            case ImageEventPayload p:
                ev = ev with
                {
                    Image = new ImageView(p.ImageName, p.ImagePath, p.ImageBase, p.ImageSize, Signing(p.Enrichment?.Signing))
                };
                break;

            // The script is cut before redaction, so the policy sees at most 4096 characters plus
            // the marker.
            case PowerShellEventPayload p:
                ev = ev with
                {
                    PowerShell = new PowerShellView(p.Operation, redaction.Apply(CutScript(p.ScriptBlockSummary)))
                };
                break;

            case WfpFlowEventPayload p:
                ev = ev with
                {
                    Network = new NetworkView(
                        DecodeDirection(p.Direction),
                        DecodeProto(p.Protocol),
                        p.LocalPort,
                        p.RemotePort,
                        DecodeIp(p.RemoteAddress, p.IpVersion),
                        DecodeIp(p.LocalAddress, p.IpVersion),
                        DecodeReason(p.Reason))
                };
                break;

            // A missing data map is replaced by an empty SortedDictionary, so the Sysmon view
            // never carries null data.
            case SysmonEventPayload p:
                ev = ev with
                {
                    Sysmon = new SysmonView(p.SysmonEventId, p.Data ?? new SortedDictionary<string, string>())
                };
                break;

            case InternalEventPayload p:
                ev = ev with { Internal = new InternalView(p.Operation, p.Message) };
                break;
        }

        return ev;
    }

    /// <summary>
    /// Stan podpisu obrazu jako słowo; brak lub inny stan → null.
    /// </summary>
    private static string? Signing(SignatureState? s) => s switch
    {
        SignatureState.ValidlySigned => "signed",
        SignatureState.NotValidlySigned => "unsigned",
        _ => null
    };

    // ── CAP I REDAKCJA ──────────────────────────────────────────

    /// <summary>
    /// Obcięcie skryptu PowerShella do okna: powyżej <see cref="MaxScriptChars"/> znaków skrypt jest
    /// skracany i dostaje <see cref="ScriptCutMarker"/>.
    /// </summary>
    public static string CutScript(string script)
    {
        // A 5000-character script becomes its first 4096 characters followed by the 17-character
        // marker, 4113 characters in total; a script of exactly 4096 is returned as is.
        ArgumentNullException.ThrowIfNull(script);
        return script.Length <= MaxScriptChars
            ? script
            : $"{script[..MaxScriptChars]}{ScriptCutMarker}";
    }

    /// <summary>
    /// Zwraca kopertę ze skryptem PowerShella obciętym jak w oknie; pozostałe koperty bez zmian.
    /// </summary>
    public static EventEnvelope ForWindow(EventEnvelope env)
    {
        ArgumentNullException.ThrowIfNull(env);
        // When no cut is needed the same envelope instance is returned; otherwise a copy with the
        // cut script is made, with no redaction applied here.
        if (env.Payload is not PowerShellEventPayload ps || ps.ScriptBlockSummary.Length <= MaxScriptChars)
            return env;
        return env with { Payload = ps with { ScriptBlockSummary = CutScript(ps.ScriptBlockSummary) } };
    }

    /// <summary>
    /// Returns 0 for payloads without a process id, including Sysmon events whose id is null;
    /// callers treat 0 as no process.
    /// </summary>
    public static int PidOf(EventPayload p) => p switch
    {
        ProcessEventPayload x => x.ProcessId,
        FileEventPayload x => x.ProcessId,
        RegistryEventPayload x => x.ProcessId,
        ImageEventPayload x => x.ProcessId,
        PowerShellEventPayload x => x.ProcessId,
        WfpFlowEventPayload x => x.ProcessId,
        SysmonEventPayload x => x.ProcessId ?? 0,
        _ => 0
    };

    // ── DEKODOWANIE WARTOŚCI NUMERYCZNYCH ──────

    private static string DecodeSource(EventSourceKind k) => k switch
    {
        EventSourceKind.EtwKernelProcess => "etw_process",
        EventSourceKind.EtwKernelFile => "etw_file",
        EventSourceKind.EtwKernelRegistry => "etw_registry",
        EventSourceKind.EtwKernelImage => "etw_image",
        EventSourceKind.EtwPowerShell => "etw_powershell",
        EventSourceKind.Sysmon => "sysmon",
        EventSourceKind.WfpCallout => "wfp_callout",
        EventSourceKind.Internal => "internal",
        _ => "unknown"
    };

    // 0 = wychodzące, 1 = przychodzące.
    private static string DecodeDirection(int d) => d switch
    {
        0 => "outbound",
        1 => "inbound",
        _ => "unknown"
    };

    // Numery protokołów IANA.
    private static string DecodeProto(int p) => p switch
    {
        1 => "icmp",
        6 => "tcp",
        17 => "udp",
        58 => "icmp6",
        _ => p.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Codes outside the three named ones are kept as their invariant decimal text rather than
    /// mapped to unknown.
    /// </summary>
    private static string DecodeReason(int r) => r switch
    {
        1 => "block",
        2 => "permit",
        3 => "flow_established",
        _ => r.ToString(CultureInfo.InvariantCulture)
    };

    private static string? DecodeIp(byte[]? raw, int ipVersion)
    {
        if (raw is null || raw.Length == 0) return null;

        if (ipVersion == 6 && raw.Length >= 16)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < 16; i += 2)
            {
                if (i > 0) sb.Append(':');
                sb.Append(raw[i].ToString("x2", CultureInfo.InvariantCulture))
                  .Append(raw[i + 1].ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        return raw.Length < 4 ? null : $"{raw[0]}.{raw[1]}.{raw[2]}.{raw[3]}";
    }

    /// <summary>
    /// The round-trip "o" format keeps seven fractional digits and the UTC offset.
    /// </summary>
    private static string Iso(DateTimeOffset ts) => ts.ToString("o", CultureInfo.InvariantCulture);

    // Stabilny identyfikator okna: pierwsze 16 znaków hex skrótu SHA-1 z hosta, PID-u korzenia i t0.
    private static string WindowId(string host, int rootPid, DateTimeOffset t0)
    {
        // Because the key embeds the offset-bearing ISO text, the same instant written with
        // different offsets produces different ids.
        var key = $"{host}:{rootPid}:{Iso(t0)}";
        var hash = SHA1.HashData(Encoding.UTF8.GetBytes(key));
        // SHA-1 gives 20 bytes, or 40 hex characters, and only the first 16 lowercase characters
        // are kept.
        return Convert.ToHexString(hash).ToLowerInvariant()[..16];
    }
}
