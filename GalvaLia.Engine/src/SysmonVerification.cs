using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace GalvaLia.Engine;

/// <summary>
/// Pure helpers for proving a captured Sysmon event came from Sysmon rather than from something that
/// happened to say the same thing.
/// </summary>
/// <remarks>
/// <c>galvalia sysmon-verify</c> makes a Sysmon configuration provably delivered rather than assumed:
/// it triggers each category, reads the event back, and records which ids actually arrived. An event id
/// that is simply present can come from any process, so the comparison has to be on the actor.
/// </remarks>
public static class SysmonVerification
{
    /// <summary>
    /// Placeholder that RenderConfig replaces with the bin folder; matched ordinally, so its case
    /// must match exactly.
    /// </summary>
    public const string BinToken = "@GALVALIA_BIN@";

    /// <summary>
    /// Where a run's verified ids are recorded.
    /// </summary>
    /// <remarks>
    /// The file holds the configuration hash it was proven against, and Sysmon's own running config hash
    /// is the comparison, so a record taken against a configuration since changed is not counted.
    /// </remarks>
    public static string VerifiedPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GalvaLia",
        "sysmon-verified.json");

    /// <summary>The proof a run of <c>galvalia sysmon-verify</c> recorded.</summary>
    /// <param name="ConfigHash">
    /// Sysmon's own running-config hash when the record was taken. A record without one matches no
    /// configuration.
    /// </param>
    public sealed record VerifiedRecord(string? ConfigHash, int[] Ids, DateTimeOffset VerifiedAt);

    /// <summary>
    /// Narrows a captured event to its actor.
    /// </summary>
    /// <remarks>
    /// On event 8 (<c>CreateRemoteThread</c>) and event 10 (<c>ProcessAccess</c>) the process that
    /// performed the action is <c>SourceProcessId</c>; every other event id names its actor in
    /// <c>ProcessId</c>.
    /// </remarks>
    public static string ActorField(int eventId) =>
        eventId is 8 or 10 ? "SourceProcessId" : "ProcessId";

    /// <summary>
    /// An XPath query for events of an id produced <c>sinceUtc</c> or later by <c>actorPid</c>.
    /// </summary>
    /// <remarks>
    /// The time bound keeps a probe from reading an older run's record back as its own.
    /// </remarks>
    public static string EventQuery(int eventId, DateTime sinceUtc, int actorPid)
    {
        // The value is forced to UTC and formatted invariantly with a trailing Z, so local time
        // zone and culture cannot shift the lower bound.
        var since = sinceUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        var pid = actorPid.ToString(CultureInfo.InvariantCulture);

        // Both the id and time bound and the actor field must match, so an event of the right id
        // from another process is not taken as proof.
        return $"*[System[EventID={eventId} and TimeCreated[@SystemTime>='{since}']]] " +
               $"and *[EventData[Data[@Name='{ActorField(eventId)}']='{pid}']]";
    }

    /// <summary>
    /// Sysmon's running configuration, identified by its hash.
    /// </summary>
    /// <remarks>
    /// Read from <c>HKLM\SYSTEM\CurrentControlSet\Services\SysmonDrv\Parameters\ConfigHash</c>; null when
    /// the value is absent, empty or cannot be read.
    /// </remarks>
    public static string? CurrentConfigHash()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\SysmonDrv\Parameters");

            // An empty or non-string value is treated as no hash, which later makes VerifiedFor
            // return nothing.
            return key?.GetValue("ConfigHash") is string hash && hash.Length > 0 ? hash : null;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or
                                                       UnauthorizedAccessException or
                                                       System.IO.IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Records which ids just arrived, against which configuration, so the next read of the channel can
    /// count them.
    /// </summary>
    public static void RecordVerified(
        string path,
        string? configHash,
        IEnumerable<int> observedIds,
        DateTimeOffset at)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A null or blank hash is rejected, since a record without one could never match a
        // configuration.
        ArgumentException.ThrowIfNullOrWhiteSpace(configHash);
        ArgumentNullException.ThrowIfNull(observedIds);

        // Ids are stored distinct and sorted, so repeated observations of the same id write the
        // same record.
        var record = new VerifiedRecord(configHash, observedIds.Distinct().Order().ToArray(), at);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each call overwrites the whole file; only the latest run's proof is kept.
        File.WriteAllText(path, JsonSerializer.Serialize(record));
    }

    /// <summary>
    /// The ids verified under <paramref name="currentConfigHash"/>, or none where the record does not
    /// match it — so the record cannot outlive the configuration that proved it.
    /// </summary>
    /// <remarks>
    /// A missing or unreadable file, a record that carries no hash, and a host where no current hash can
    /// be read all yield no verified ids.
    /// </remarks>
    public static IReadOnlySet<int> VerifiedFor(string path, string? currentConfigHash)
    {
        // With no current hash, nothing counts as verified even when a file exists.
        if (string.IsNullOrWhiteSpace(currentConfigHash) || !File.Exists(path))
        {
            return new HashSet<int>();
        }

        try
        {
            var record = JsonSerializer.Deserialize<VerifiedRecord>(File.ReadAllText(path));

            // A JSON `null` document deserializes to a null record, which counts as no record.
            return record is not null &&
                   string.Equals(record.ConfigHash, currentConfigHash, StringComparison.OrdinalIgnoreCase)
                ? record.Ids.ToHashSet()
                : new HashSet<int>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new HashSet<int>();
        }
    }

    /// <summary>
    /// Substitutes the bin folder into a shipped configuration.
    /// </summary>
    /// <remarks>
    /// The shipped rules carry <see cref="BinToken"/> where the agent's own binaries are named, so the
    /// rendered rules point at the directory actually in use on this host.
    /// </remarks>
    public static string RenderConfig(string template, string binDirectory)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentException.ThrowIfNullOrWhiteSpace(binDirectory);

        // A relative directory would render relative paths into the rules.
        if (!Path.IsPathFullyQualified(binDirectory))
        {
            throw new ArgumentException(
                $"the bin folder must be a full path, not '{binDirectory}'",
                nameof(binDirectory));
        }

        // Trailing separators are removed so the rendered rules do not gain a doubled separator
        // where the template follows the token with one.
        return template.Replace(
            BinToken,
            Path.TrimEndingDirectorySeparator(binDirectory),
            StringComparison.Ordinal);
    }
}
