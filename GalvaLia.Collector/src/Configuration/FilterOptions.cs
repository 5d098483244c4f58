namespace GalvaLia.Collector.Configuration;

/// <summary>
/// Filter section: the per-process frequency cap, the PID sampling controller's target and rate
/// bounds, and the periods of the tuning and stats loops.
/// </summary>
public sealed class FilterOptions
{
    /// <summary>Length of the frequency filter's window; must be above zero.</summary>
    public int FrequencyWindowSeconds { get; set; } = 60;

    /// <summary>Events one key may produce per window; at least 1.</summary>
    public int FrequencyMaxPerProcess { get; set; } = 1_000;

    /// <summary>CPU share the collector aims to stay under; above zero.</summary>
    public double TargetCpuPercent { get; set; } = 5.0;

    /// <summary>Sampling rate bounds, 0 &lt;= min &lt;= max &lt;= 1.</summary>
    public double MinSamplingRate { get; set; } = 0.1;
    public double MaxSamplingRate { get; set; } = 1.0;

    /// <summary>Period of the PID controller's tick.</summary>
    public int TuningIntervalMs { get; set; } = 1_000;

    /// <summary>Period of the stats log lines and the signed filter_stats event.</summary>
    public int StatsIntervalMs { get; set; } = 60_000;
}
