/*
 * Declares typed logging calls as partial extension methods on ILogger, whose bodies the
 * Microsoft.Extensions.Logging source generator builds from each LoggerMessage attribute. Each
 * parameter fills the Message placeholder of the same name, so callers pass values and never
 * format strings themselves. Event id, level and template are therefore fixed for each call.
 */
using Microsoft.Extensions.Logging;

namespace GalvaLia.Common.Logging;

public static partial class LoggerExtensions
{
    /// <summary>
    /// Event-id map. Each subsystem owns a 1000-block — collector 1xxx, ETW 2xxx,
    /// integrity 3xxx, filter 4xxx, pipes 5xxx, Sysmon 6xxx.
    /// </summary>
    [LoggerMessage(EventId = 1000, Level = LogLevel.Information,
        Message = "GalvaLia Collector starting on {Platform} (elevated={Elevated})")]
    public static partial void CollectorStarting(this ILogger logger, string platform, bool elevated);

    /// <summary>
    /// Paired with 1000 as the collector's start and stop records; eventsProcessed is a long, so
    /// large counts are logged unchanged.
    /// </summary>
    [LoggerMessage(EventId = 1001, Level = LogLevel.Information,
        Message = "GalvaLia Collector stopped cleanly after {EventsProcessed} events.")]
    public static partial void CollectorStopped(this ILogger logger, long eventsProcessed);

    [LoggerMessage(EventId = 2000, Level = LogLevel.Information,
        Message = "ETW session '{Session}' opened with {ProviderCount} providers.")]
    public static partial void EtwSessionOpened(this ILogger logger, string session, int providerCount);

    /// <summary>
    /// Logged at Warning because the message says the collector keeps running without this
    /// provider.
    /// </summary>
    [LoggerMessage(EventId = 2001, Level = LogLevel.Warning,
        Message = "ETW provider {Provider} unavailable on this OS — degrading.")]
    public static partial void EtwProviderUnavailable(this ILogger logger, string provider);

    /// <summary>
    /// The fingerprint is logged as the string the caller passes; no key material passes through
    /// this method.
    /// </summary>
    [LoggerMessage(EventId = 3000, Level = LogLevel.Information,
        Message = "Telemetry Integrity Module loaded; key fingerprint {Fingerprint}.")]
    public static partial void IntegrityKeyLoaded(this ILogger logger, string fingerprint);

    [LoggerMessage(EventId = 3001, Level = LogLevel.Information,
        Message = "Generated new Ed25519 key pair; fingerprint {Fingerprint}.")]
    public static partial void IntegrityKeyGenerated(this ILogger logger, string fingerprint);

    /// <summary>Per-event filter decision (Debug only — emitted only when enabled).</summary>
    [LoggerMessage(EventId = 4000, Level = LogLevel.Debug,
        Message = "Filter dropped event ({Reason}); counters: total={Total}, dropped={Dropped}")]
    public static partial void FilterDrop(this ILogger logger, string reason, long total, long dropped);

    /// <summary>
    /// The F2 specifiers apply only to the three doubles, so a dropPct of 12.345 is shown as 12.35.
    /// The percentage comes from the caller and is not derived here from total and dropped.
    /// </summary>
    [LoggerMessage(EventId = 4100, Level = LogLevel.Information,
        Message = "Filter stats: total={Total}, dropped={Dropped} ({DropPct:F2}%), submitted={Submitted}, sampling={Sampling:F2}, cpu={Cpu:F2}%")]
    public static partial void FilterStats(this ILogger logger, long total, long dropped, double dropPct, long submitted, double sampling, double cpu);

    [LoggerMessage(EventId = 5000, Level = LogLevel.Information,
        Message = "Pipe server listening on named pipe '{PipeName}'")]
    public static partial void PipeServerListening(this ILogger logger, string pipeName);

    /// <summary>
    /// activeSessions is logged as given; these methods keep no session count of their own.
    /// </summary>
    [LoggerMessage(EventId = 5001, Level = LogLevel.Information,
        Message = "Pipe client connected (sessions={ActiveSessions}).")]
    public static partial void PipeClientConnected(this ILogger logger, int activeSessions);

    [LoggerMessage(EventId = 5002, Level = LogLevel.Information,
        Message = "Pipe client disconnected (sessions={ActiveSessions}).")]
    public static partial void PipeClientDisconnected(this ILogger logger, int activeSessions);

    /// <summary>
    /// The error arrives as a string rather than an Exception, so no stack trace is attached to
    /// this entry.
    /// </summary>
    [LoggerMessage(EventId = 5003, Level = LogLevel.Warning,
        Message = "Pipe session ended with error: {Error}")]
    public static partial void PipeSessionError(this ILogger logger, string error);

    /// <summary>
    /// Events held while no consumer was connected have been delivered.
    /// <paramref name="oldest"/> is the timestamp of the OLDEST delivered event and
    /// <paramref name="discarded"/> the count dropped at the backlog cap.
    /// </summary>
    [LoggerMessage(EventId = 5004, Level = LogLevel.Information,
        Message = "Delivered {Count} event(s) held while no consumer was connected (oldest from {Oldest}); {Discarded} older event(s) were dropped at the backlog cap.")]
    public static partial void PipeBacklogDelivered(this ILogger logger, int count, string oldest, long discarded);

    /// <summary>
    /// Version, hash and start are all strings, so the caller chooses how each value is formatted.
    /// </summary>
    [LoggerMessage(EventId = 6000, Level = LogLevel.Information,
        Message = "Sysmon detected: version={Version}, configured ruleset hash={Hash}, start={Start}")]
    public static partial void SysmonDetected(this ILogger logger, string version, string hash, string start);

    /// <summary>
    /// Takes no parameters, so it logs the same fixed text every time it is called.
    /// </summary>
    [LoggerMessage(EventId = 6001, Level = LogLevel.Warning,
        Message = "Sysmon not detected — Sysmon-source events will be unavailable until installed.")]
    public static partial void SysmonNotDetected(this ILogger logger);
}
