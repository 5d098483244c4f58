/*
 * Watches the Sysmon operational channel and forwards each record to the event sink as a Sysmon
 * envelope built from the record's XML. Start checks the channel's registry key and subscribes an
 * EventLogWatcher whose callback parses and submits each record. It then logs the service's
 * version, rules hash and start type. Stop unsubscribes and disposes the watcher, which is the
 * only mutable state.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Xml.Linq;
using GalvaLia.Common.Events;
using GalvaLia.Common.Filtering;
using GalvaLia.Common.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace GalvaLia.Collector.Sysmon;

/// <summary>
/// Subscribes to Microsoft-Windows-Sysmon/Operational and turns each event's rendered XML into a
/// <see cref="SysmonEventPayload"/> (every &lt;Data Name="..."&gt; field as-is). Without Sysmon
/// (no channel registered) it says so once (6001) and the collector runs on without it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SysmonEventListener : IDisposable
{
    public const string Channel = "Microsoft-Windows-Sysmon/Operational";
    private const string ChannelKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WINEVT\Channels\" + Channel;

    private static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";

    private readonly IEventSink _sink;
    private readonly ILogger<SysmonEventListener> _logger;
    /// <summary>
    /// Read once at construction and stamped on every envelope.
    /// </summary>
    private readonly string _hostName = Environment.MachineName;
    private EventLogWatcher? _watcher;

    public SysmonEventListener(IEventSink sink, ILogger<SysmonEventListener> logger)
    {
        _sink = sink;
        _logger = logger;
    }

    public void Start()
    {
        if (_watcher is not null) return;
        // A missing channel key means the channel is not registered, so the listener logs once and
        // stays unsubscribed; the key is only probed and closed straight away.
        using (var channel = Registry.LocalMachine.OpenSubKey(ChannelKey))
        {
            if (channel is null)
            {
                _logger.SysmonNotDetected();
                return;
            }
        }
        try
        {
            var watcher = new EventLogWatcher(new EventLogQuery(Channel, PathType.LogName));
            watcher.EventRecordWritten += OnEventRecordWritten;
            watcher.Enabled = true;
            // Assigned only after Enabled succeeds, so a failed subscription leaves the listener
            // unstarted and a later Start can try again.
            _watcher = watcher;
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Sysmon channel present but could not be subscribed: {Error}", ex.Message);
            _logger.SysmonNotDetected();
            return;
        }
        var (version, hash, start) = DescribeSysmon();
        _logger.SysmonDetected(version, hash, start);
    }

    public void Stop()
    {
        // Exchange hands the watcher to exactly one caller, so Stop followed by Dispose does the
        // teardown once.
        var watcher = Interlocked.Exchange(ref _watcher, null);
        if (watcher is null) return;
        watcher.Enabled = false;
        watcher.EventRecordWritten -= OnEventRecordWritten;
        watcher.Dispose();
    }

    public void Dispose() => Stop();

    private void OnEventRecordWritten(object? sender, EventRecordWrittenEventArgs e)
    {
        if (e.EventRecord is null) return;
        // The record is disposed when the handler ends; a parse or sink failure is logged with the
        // record's event id and dropped, not thrown back into the watcher.
        using var record = e.EventRecord;
        try
        {
            var payload = Parse(record.ToXml(), out var timestamp);
            // A missing or unparsable TimeCreated falls back to the time of receipt.
            _sink.Submit(new EventEnvelope(0, timestamp ?? DateTimeOffset.UtcNow, EventSourceKind.Sysmon,
                EventCategory.Sysmon, EventSeverity.Info, _hostName, payload));
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Sysmon event {Id} could not be read: {Error}", record.Id, ex.Message);
        }
    }

    /// <summary>Turns one rendered event into its payload: the event id, the ProcessId field, every Data field.</summary>
    public static SysmonEventPayload Parse(string xml, out DateTimeOffset? timestamp)
    {
        var root = XElement.Parse(xml);
        var system = root.Element(Ns + "System");
        // A missing EventID reads as 0; a non-numeric one throws, which the callback logs.
        int eventId = int.Parse(system?.Element(Ns + "EventID")?.Value ?? "0", System.Globalization.CultureInfo.InvariantCulture);
        var created = system?.Element(Ns + "TimeCreated")?.Attribute("SystemTime")?.Value;
        // A SystemTime without an offset is read as UTC, and every parsed time is converted to
        // UTC.
        timestamp = DateTimeOffset.TryParse(created, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var at) ? at.ToUniversalTime() : null;

        // Ordinal sorted keys give a stable field order; a repeated Name keeps its last value, and
        // unnamed or empty-named fields are skipped.
        var data = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in root.Element(Ns + "EventData")?.Elements(Ns + "Data") ?? [])
        {
            var name = field.Attribute("Name")?.Value;
            if (!string.IsNullOrEmpty(name)) data[name] = field.Value;
        }
        // ProcessId is null when the field is missing or not an integer.
        int? pid = data.TryGetValue("ProcessId", out var p) && int.TryParse(p, out var parsed) ? parsed : null;
        return new SysmonEventPayload(eventId, pid, data);
    }

    /// <summary>Version of the Sysmon service binary, SHA-256 of its configured rules, and its start type.</summary>
    private static (string Version, string Hash, string Start) DescribeSysmon()
    {
        string version = "unknown", hash = "none", start = "unknown";
        // Sysmon64 is tried before Sysmon, and the first key found ends the search even when its
        // image path yields no version.
        foreach (var service in new[] { "Sysmon64", "Sysmon" })
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service);
            if (key is null) continue;
            start = key.GetValue("Start")?.ToString() ?? start;
            var image = Environment.ExpandEnvironmentVariables(key.GetValue("ImagePath") as string ?? "").Trim('"');
            if (File.Exists(image)) version = FileVersionInfo.GetVersionInfo(image).FileVersion ?? version;
            break;
        }
        // Rules is hashed only when it is stored as a byte array; otherwise the hash stays "none".
        using (var parameters = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SysmonDrv\Parameters"))
            if (parameters?.GetValue("Rules") is byte[] rules)
                hash = Convert.ToHexStringLower(SHA256.HashData(rules));
        return (version, hash, start);
    }
}
