using GalvaLia.Common.Events;

namespace GalvaLia.Collector.Filtering;

/// <summary>
/// Two-stage behavioral filter. Admits or drops an envelope based on
/// static allow-list, frequency limiting, and PID-based sampling. Critical and
/// Driver-originated events pass through unconditionally.
/// </summary>
public sealed class TwoStageFilter
{
    /// <summary>
    /// File extensions that mark a file event as high-signal, so it is always forwarded.
    /// </summary>
    private static readonly string[] ExecutableExtensions = [".exe", ".dll", ".sys", ".scr", ".com", ".pif", ".cpl", ".ocx", ".drv", ".ps1", ".psm1", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".jar", ".msi", ".lnk"];

    /// <summary>
    /// Filesystem fragments that always qualify for forwarding because they represent persistence or user-run locations.
    /// </summary>
    private static readonly string[] StartupFragments = [@"\start menu\programs\startup\", @"\downloads\"];

    private readonly StaticAllowList _allowList;
    private readonly FrequencyFilter _frequency;
    private readonly PidSamplingController _sampler;
    private readonly FilterStats _stats;
    private readonly Random _random;

    public FilterStats Stats => _stats;
    public PidSamplingController Sampler => _sampler;

    public TwoStageFilter(
        StaticAllowList allowList,
        FrequencyFilter frequency,
        PidSamplingController sampler,
        FilterStats stats,
        Random? random = null)
    {
        ArgumentNullException.ThrowIfNull(allowList);
        ArgumentNullException.ThrowIfNull(frequency);
        ArgumentNullException.ThrowIfNull(sampler);
        ArgumentNullException.ThrowIfNull(stats);
        _allowList = allowList;
        _frequency = frequency;
        _sampler = sampler;
        _stats = stats;
        // An injected Random lets tests make the sampling outcome deterministic.
        _random = random ?? Random.Shared;
    }

    public bool ShouldAdmit(EventEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // Every event is counted in the total before any decision is made. Each exit from this
        // method then bumps exactly one submitted or dropped counter.
        _stats.IncrementTotal(envelope.Category);

        // Critical severity always passes.
        if (envelope.Severity == EventSeverity.Critical)
        {
            _stats.IncrementSubmitted(envelope.Category);
            return true;
        }

        // Driver-originated events always pass.
        if (envelope.Source == EventSourceKind.WfpCallout)
        {
            _stats.IncrementSubmitted(envelope.Category);
            return true;
        }

        // Stage 1: Static allow-list — trusted binaries are dropped; allow-listed
        // names that fail the trust check pass.
        if (envelope.Payload is ProcessEventPayload processPayload && _allowList.IsAllowed(processPayload.ImageName))
        {
            // An allow-listed name that is not backed by a trust check is forwarded rather than
            // dropped, so a non-system binary borrowing a trusted name stays visible.
            if (!IsTrustedAllowListMatch(processPayload))
            {
                _stats.IncrementSubmitted(envelope.Category);
                return true;
            }
            _stats.IncrementDroppedAllowList();
            return false;
        }

        // Stage 2: Behavioral frequency filter.
        if (!_frequency.ShouldKeep(envelope))
        {
            _stats.IncrementDroppedFrequency();
            return false;
        }

        // Process creation events always pass once they reach stage 2.
        if (envelope.Payload is ProcessEventPayload p && p.Operation == "start")
        {
            _stats.IncrementSubmitted(envelope.Category);
            return true;
        }
        // Elevated severity always passes.
        if (envelope.Severity == EventSeverity.Warning)
        {
            _stats.IncrementSubmitted(envelope.Category);
            return true;
        }
        // Persistence events always pass.
        if (envelope.Category == EventCategory.Persistence)
        {
            _stats.IncrementSubmitted(envelope.Category);
            return true;
        }
        // App-defense check results always pass.
        if (envelope.Category == EventCategory.AppDefense)
        {
            _stats.IncrementSubmitted(envelope.Category);
            return true;
        }
        // WMI-sourced events always pass.
        if (envelope.Source == EventSourceKind.Wmi)
        {
            _stats.IncrementSubmitted(envelope.Category);
            return true;
        }
        // A FileEvasion event that is not high-signal falls through to sampling rather than being
        // dropped.
        if (envelope.Category == EventCategory.FileEvasion)
        {
            // File events with executable extensions or startup/download paths always pass.
            if (envelope.Payload is FileEventPayload file && IsHighSignalFile(file))
            {
                _stats.IncrementSubmitted(envelope.Category);
                return true;
            }
        }
        // Stage 3: PID-based sampling.
        // Medium severity is sampled at twice the current rate.
        double samplingRate = envelope.Severity == EventSeverity.Notice
            ? Math.Min(1.0, _sampler.CurrentRate * 2.0)
            : _sampler.CurrentRate;

        // Sampling check: a draw from [0, 1) above the rate is dropped, so the event is kept with
        // probability equal to the rate. With a rate of 0.3, Medium uses 0.6 and keeps about 60%.
        // With a rate of 1.0, nothing is dropped here.
        if (_random.NextDouble() > samplingRate)
        {
            _stats.IncrementDroppedSampling();
            return false;
        }

        _stats.IncrementSubmitted(envelope.Category);
        return true;
    }

    private static bool IsHighSignalFile(FileEventPayload file)
    {
        if (string.IsNullOrEmpty(file.Path))
        {
            return false;
        }

        // Paths are lowered once so that the ordinal checks below match regardless of case. The
        // extension and fragment tables must stay lowercase for this to work.
        var lowerPath = file.Path.ToLowerInvariant();

        foreach (var extension in ExecutableExtensions)
        {
            // A plain suffix check on the whole path, with no need to parse out the extension
            // first.
            if (lowerPath.EndsWith(extension, StringComparison.Ordinal))
            {
                return true;
            }
        }

        foreach (var fragment in StartupFragments)
        {
            if (lowerPath.Contains(fragment, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsTrustedAllowListMatch(ProcessEventPayload payload)
    {
        // A name match is trusted only if the binary is not renamed from its embedded
        // original name and its kernel-verified path lies under
        // the Windows directory.
        if (!string.IsNullOrWhiteSpace(payload.Enrichment?.OriginalFileName) && IsRenamed(payload))
        {
            // A binary renamed from its embedded original name is never trusted. One that has not
            // been renamed must still pass the path check below.
            return false;
        }

        // Only a kernel-verified path is trusted. Any other path source
        // leaves the match untrusted, so the event is submitted.
        if (payload.PathSource != ImagePathSource.Kernel || string.IsNullOrWhiteSpace(payload.ImagePath))
        {
            return false;
        }

        var windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // A prefix match that ignores case, against the Windows directory followed by a separator. An empty
        // result from GetFolderPath trusts nothing rather than matching every path.
        return !string.IsNullOrEmpty(windowsDirectory) && payload.ImagePath.StartsWith(Path.TrimEndingDirectorySeparator(windowsDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRenamed(ProcessEventPayload payload)
    {
        var original = payload.Enrichment?.OriginalFileName;
        if (string.IsNullOrWhiteSpace(original) || string.IsNullOrWhiteSpace(payload.ImageName))
        {
            // With either name missing there is nothing to compare, so the binary is treated as
            // not renamed.
            return false;
        }

        // Comparing without extensions lets an image name and an embedded original name with
        // differing extensions still count as the same binary.
        var actual = Path.GetFileNameWithoutExtension(payload.ImageName);
        var embedded = Path.GetFileNameWithoutExtension(original);
        return !string.Equals(actual, embedded, StringComparison.OrdinalIgnoreCase);
    }
}
