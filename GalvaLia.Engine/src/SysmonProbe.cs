using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using GalvaLia.Detection.Sigma;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Engine;

/// <summary>
/// Classifies the Sysmon telemetry channel from two observations — whether Sysmon is running and whether
/// its log can be read — each of which tells a distinct story.
/// </summary>
/// <remarks>
/// A log that cannot be read and a log whose Sysmon process is not alive are different conditions with
/// different fixes, so the detail says which one it saw rather than presume.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class SysmonProbe
{
    public const string Channel = "Microsoft-Windows-Sysmon/Operational";

    /// <summary>
    /// Sysmon64 is tried first; the first name with a live process is the one reported in the
    /// detail.
    /// </summary>
    private static readonly string[] SysmonProcessNames = { "Sysmon64", "Sysmon" };

    /// <summary>
    /// The event ids that mark a Sysmon configuration boundary; detection matches them by value.
    /// </summary>
    public static readonly IReadOnlyList<int> BoundaryEventIds = new[] { 4, 16 };

    /// <summary>
    /// Uses the fixed channel and process names, the default verified-record path and the hash
    /// Sysmon is running now.
    /// </summary>
    public static TelemetryProfile Probe() => Probe(Channel, SysmonProcessNames);

    public static TelemetryProfile Probe(string channel, IReadOnlyList<string> processNames) =>
        Probe(channel, processNames, SysmonVerification.VerifiedPath, SysmonVerification.CurrentConfigHash());

    public static TelemetryProfile Probe(
        string channel,
        IReadOnlyList<string> processNames,
        string verifiedPath,
        string? configHash)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        ArgumentNullException.ThrowIfNull(processNames);

        var running = IsSysmonRunning(processNames, out var processName);
        // The log is read before the running state is judged, so an unreadable log is reported as
        // missing whether or not a process is alive.
        if (!TryReadChannel(channel, out var eventIds, out var retained, out var error))
        {
            return new TelemetryProfile
            {
                Sysmon = SourceState.Absent,
                SysmonDetail =
                    $"Sysmon is not available: the {channel} log could not be read ({error}). " +
                    "Install Sysmon to enable registry, remote-thread and process-access detection.",
            };
        }

        // A readable log with no live process still returns the ids and span it found, so the
        // detail can tell "installed but stopped" apart from "never installed".
        if (!running)
        {
            return new TelemetryProfile
            {
                Sysmon = SourceState.Absent,
                SysmonDetail =
                    $"Sysmon is installed but NOT RUNNING: the {channel} log exists and holds " +
                    $"{eventIds.Count} distinct event id(s), but no Sysmon process is alive, so no " +
                    "new events will arrive. Start the Sysmon service.",
                SysmonEventIds = eventIds,
                SysmonRetained = retained,
            };
        }

        // Only ids that some rule category consumes are reported or merged from the verified
        // record; other ids in the log are ignored here.
        var categoryIds = TelemetryProfile.CategoryEventIds.Values.SelectMany(ids => ids).Distinct().ToHashSet();
        var present = categoryIds.Where(eventIds.Contains).Order().ToArray();

        // Verified ids add the categories the log itself does not show yet; `VerifiedFor` returns them
        // only for the configuration Sysmon is running now.
        var verified = SysmonVerification.VerifiedFor(verifiedPath, configHash)
            .Where(categoryIds.Contains)
            .Order()
            .ToArray();

        // The effective set is what the log showed plus what verification proved, so a category
        // can count as delivered before its first live event appears.
        var effective = new HashSet<int>(eventIds);
        effective.UnionWith(verified);

        return new TelemetryProfile
        {
            Sysmon = SourceState.Present,
            SysmonDetail =
                $"{processName} is running and the {channel} log is readable. Rule-relevant event ids " +
                $"found in its retained history ({retained}): " +
                (present.Length == 0 ? "none" : string.Join(", ", present)) +
                (verified.Length != 0
                    ? $"; verified for this configuration by sysmon-verify: {string.Join(", ", verified)}."
                    : present.Length != 0 ? "." : " -- check the Sysmon configuration."),
            SysmonEventIds = effective,
            SysmonRetained = retained,
        };
    }

    private static bool IsSysmonRunning(IReadOnlyList<string> names, out string processName)
    {
        foreach (var name in names)
        {
            try
            {
                // Every Process returned holds a handle, so all of them are disposed, including
                // when a match returns early.
                var running = Process.GetProcessesByName(name);
                try
                {
                    if (running.Length != 0)
                    {
                        processName = name + ".exe";
                        return true;
                    }
                }
                finally
                {
                    foreach (var process in running)
                    {
                        process.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                // Enumerating processes is best-effort here; a failure moves on to the next name.
            }
        }

        // An empty name is returned only together with false, so callers never print it as a
        // running process.
        processName = "";
        return false;
    }

    private static bool TryReadChannel(
        string channel,
        out HashSet<int> eventIds,
        out string retained,
        out string error)
    {
        try
        {
            // A boundary lookup that fails with a log or access error falls back to measuring from
            // the first record instead of failing the whole read.
            return TryReadChannel(channel, ConfigurationBoundary(channel), out eventIds, out retained, out error);
        }
        catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException)
        {
            // Without a readable boundary the span is measured from the channel's first record.
            return TryReadChannel(channel, null, out eventIds, out retained, out error);
        }
    }

    /// <summary>
    /// The newest configuration boundary in the channel: the time of the latest record whose id is one of
    /// <see cref="BoundaryEventIds"/>, or null when there is none.
    /// </summary>
    public static DateTime? ConfigurationBoundary(string channel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);

        // With ids 4 and 16 this builds "EventID=4 or EventID=16".
        var predicate = string.Join(" or ", BoundaryEventIds.Select(id => $"EventID={id}"));
        var query = new EventLogQuery(channel, PathType.LogName, $"*[System[{predicate}]]")
        {
            // Newest first: only the latest boundary is needed.
            ReverseDirection = true,
        };

        using var reader = new EventLogReader(query);
        using var newest = reader.ReadEvent();

        // Null when no boundary record exists, which makes the span measure from the channel's
        // first record.
        return newest?.TimeCreated;
    }

    /// <summary>
    /// Reads every rule-consumed event id present in the channel, and — when a boundary is given — the
    /// retained span measured from it rather than from the channel's first record.
    /// </summary>
    /// <remarks>
    /// When <paramref name="since"/> is given and is later than the channel's first record it replaces
    /// that record as the origin, and only events at or after it are counted, so the result describes the
    /// configuration now in force rather than the channel's age.
    /// </remarks>
    public static bool TryReadChannel(
        string channel,
        DateTime? since,
        out HashSet<int> eventIds,
        out string retained,
        out string error)
    {
        // The out values are set before the try so every failure path returns them as an empty set
        // and empty span.
        eventIds = new HashSet<int>();
        retained = "";

        try
        {
            // Everything is normalised to UTC here so the comparisons and the query floor are unambiguous.
            var origin = FirstRecordTime(channel, newestFirst: false)?.ToUniversalTime();
            var newest = FirstRecordTime(channel, newestFirst: true)?.ToUniversalTime();
            var configured = since?.ToUniversalTime();
            // A boundary counts only when it is strictly later than the oldest record; an older or
            // equal one would widen nothing, so the plain channel age is used.
            var measuredFrom = configured is { } b && origin is { } t && b > t ? b : (DateTime?)null;

            var start = measuredFrom ?? origin;
            // With a boundary at 10:00 and the newest record at 12:30, the span reads "2.5 h,
            // since ..." followed by the note that older records were not counted.
            retained = start is { } s && newest is { } n
                ? measuredFrom is { }
                    ? $"{Describe(n > s ? n - s : TimeSpan.Zero)}, since {s.ToLocalTime():yyyy-MM-dd HH:mm}, " +
                      "when Sysmon last started or changed its configuration; older records were not counted"
                    : $"{Describe(n - s)}, since {s.ToLocalTime():yyyy-MM-dd HH:mm}"
                : "the log holds no records";
            // The floor uses the UTC value with a literal Z, matching the SystemTime attribute the
            // query compares against.
            var floor = measuredFrom is { } m ? $" and TimeCreated[@SystemTime>='{m.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)}Z']" : "";

            // One reverse query per id stops at the first match, so cost follows the number of
            // consumed ids rather than the size of the log.
            foreach (var id in TelemetryProfile.ConsumedSysmonEventIds.Order())
            {
                var query = new EventLogQuery(channel, PathType.LogName, $"*[System[EventID={id}{floor}]]")
                {
                    ReverseDirection = true, // newest first: the answer only needs one
                };

                using var reader = new EventLogReader(query);
                using var record = reader.ReadEvent();
                if (record is not null)
                {
                    eventIds.Add(id);
                }
            }

            error = "";
            return true;
        }
        catch (EventLogNotFoundException)
        {
            // A channel that is not registered is reported as never installed rather than as an
            // unreadable log.
            error = "the channel is not registered, which means Sysmon has never been installed";
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            error = "access denied -- this process cannot read the Sysmon log";
            return false;
        }
        catch (Exception exception)
        {
            error = $"{exception.GetType().Name}: {exception.Message}";
            return false;
        }
    }

    /// <summary>
    /// The most recent record in the channel; null when the channel is empty, absent or unreadable.
    /// </summary>
    public static DateTimeOffset? NewestRecordTime()
    {
        try
        {
            var newest = FirstRecordTime(Channel, newestFirst: true);
            // The time is turned into UTC first so the offset of zero is correct whatever kind the
            // record time had.
            return newest.HasValue ? new DateTimeOffset(newest.Value.ToUniversalTime(), TimeSpan.Zero) : null;
        }
        catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    private static DateTime? FirstRecordTime(string channel, bool newestFirst)
    {
        var query = new EventLogQuery(channel, PathType.LogName) { ReverseDirection = newestFirst };
        using var reader = new EventLogReader(query);
        using var record = reader.ReadEvent();

        return record?.TimeCreated;
    }

    /// <summary>
    /// 90 minutes gives "1.5 h", 90 seconds gives "1.5 min", and anything under a minute is shown
    /// in whole seconds.
    /// </summary>
    private static string Describe(TimeSpan span) => span.TotalHours switch
    {
        >= 1 => $"{span.TotalHours:0.0} h",
        _ => span.TotalMinutes >= 1 ? $"{span.TotalMinutes:0.0} min" : $"{span.TotalSeconds:0} s",
    };
}
