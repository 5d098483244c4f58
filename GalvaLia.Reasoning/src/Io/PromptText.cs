using System.Globalization;
using System.Text;
using GalvaLia.Reasoning.Schema;

namespace GalvaLia.Reasoning.Io;

/// <summary>
/// The window as the model reads it: one header line, then one line per event in window order,
/// each starting with its offset in brackets, then what the window is missing.
/// The header carries <c>root=</c> and <c>outbound=</c>, and a process start reads
/// <c>[+Nms] process start IMAGE (pid P, ppid Q) cmd=...</c>: the triage card parses these.
/// </summary>
public static class PromptText
{
    public static string Render(ReasoningWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var s = window.Stats;
        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture,
            $"window {window.WindowId} host={window.Host} root={Word(window.Anchor.RootImage)} (pid {window.Anchor.RootPid}) " +
            $"from {window.TStart} to {window.TEnd} events={s.EventCount} processes={s.ProcessCount} " +
            $"outbound={s.OutboundConnections} remote_ports={s.DistinctRemotePorts} image_loads={s.ImageLoads} " +
            $"lolbins={(s.Lolbins.Count == 0 ? "none" : string.Join(',', s.Lolbins))}");
        foreach (var e in window.Events)
        {
            sb.Append('\n').Append(CultureInfo.InvariantCulture, $"[+{e.TRelMs}ms] ").Append(Line(e));
        }
        if (window.Completeness is { Complete: false } c)
        {
            sb.Append("\nmissing: ").Append(string.Join(", ",
                c.Missing.Select(m => string.Create(CultureInfo.InvariantCulture, $"{m.Reason} x{m.Count}"))));
        }
        return sb.ToString();
    }

    private static string Line(WindowEvent e)
    {
        var pid = string.Create(CultureInfo.InvariantCulture, $"(pid {e.Pid})");
        if (e.Process is { } p)
            return string.Create(CultureInfo.InvariantCulture,
                $"process {p.Op} {Word(p.Image)} (pid {e.Pid}, ppid {p.Ppid}) cmd={OneLine(p.Cmdline)}");
        if (e.File is { } f) return $"file {f.Op} {f.Path} {pid}";
        if (e.Registry is { } r) return $"registry {r.Op} {r.Key}{(string.IsNullOrEmpty(r.Value) ? "" : "\\" + r.Value)} {pid}";
        if (e.Image is { } i) return $"image load {i.Image} {i.Path}{(i.Signing is null ? "" : " " + i.Signing)} {pid}";
        if (e.Network is { } n) return $"network {n.Direction} {n.Proto} {n.Laddr}:{n.Lport} -> {n.Raddr}:{n.Rport} {n.Reason} {pid}";
        if (e.PowerShell is { } ps) return $"powershell {ps.Op} {pid} script={OneLine(ps.Script)}";
        if (e.Sysmon is { } sy)
            return string.Create(CultureInfo.InvariantCulture,
                $"sysmon {sy.Eid} {pid} {string.Join(' ', sy.Data.Select(kv => kv.Key + "=" + OneLine(kv.Value)))}");
        if (e.Internal is { } ie) return $"internal {ie.Op} {OneLine(ie.Msg)}";
        return $"{e.Cat} {e.Source} {pid}";
    }

    private static string Word(string? s) => string.IsNullOrEmpty(s) ? "unknown" : s.Replace(' ', '_');

    private static string OneLine(string? s) => (s ?? "").Replace("\r", " ", StringComparison.Ordinal).Replace('\n', ' ');
}
