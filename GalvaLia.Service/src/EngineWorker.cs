using System.IO;
using System.Runtime.Versioning;
using System.Security;
using GalvaLia.Engine;
using GalvaLia.Engine.Ipc;
using GalvaLia.Common.Guard;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace GalvaLia.Service;

/// <summary>
/// The Windows service hosting the detection engine. It owns the engine's lifecycle — starting it
/// when the service starts and stopping it cleanly when the service stops — and its single
/// background loop, which ticks the engine once a second.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EngineWorker(ILogger<EngineWorker> logger, ILoggerFactory loggerFactory,
    IHostApplicationLifetime lifetime, FileLoggerProvider fileLog) : BackgroundService
{
    private readonly ILogger<EngineWorker> _logger = logger;
    private readonly ILoggerFactory _loggerFactory = loggerFactory;
    private readonly IHostApplicationLifetime _lifetime = lifetime;
    private EngineHost? _engine;
    private EngineIpcServer? _ipc;
    private EngineCommandServer? _commands;
    private ThreadPoolWatch? _poolWatch;
    private MemoryWatch? _memoryWatch;

    /// <summary>
    /// A floor under the thread-pool minimum, raised independently of the processor count. Constant
    /// on every machine, and raised, never lowered.
    /// </summary>
    public const int EnginePoolMinimum = 16;

    private ServiceGuard? _guard;
    private readonly FileLoggerProvider _fileLog = fileLog;

    /// <summary>Every Windows service whose continued presence the guard asserts.</summary>
    /// <remarks>
    /// Clamd is watched when it runs from the install folder; Sysmon only when the registry records
    /// that this product installed it.
    /// </remarks>
    public static IReadOnlyList<GuardedService> GuardTargets(EngineHost engine, string installRoot)
    {
        ArgumentNullException.ThrowIfNull(engine);
        List<GuardedService> targets =
            [new GuardedService("GalvaLia.Collector", engine.TelemetryProblem, engine.CollectorBroken)];
        // A clamd whose image path lies outside the install folder is not added, so a separately
        // installed clamd is never guarded. The comparison ignores case because Windows paths do.
        if (ServiceManager.Read("clamd").ImagePath.Contains(installRoot, StringComparison.OrdinalIgnoreCase))
            targets.Add(new GuardedService("clamd", engine.ClamdProblem, null));
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GalvaLia");
            // Only a non-empty string value counts; a missing key, a missing value or a non-string
            // value leaves Sysmon unwatched. The value is treated as a path, and its file name
            // without extension becomes the service name.
            if (key?.GetValue("SysmonInstalledByGalvaLia") is string sysmon && sysmon.Length > 0)
                targets.Add(new GuardedService(Path.GetFileNameWithoutExtension(sysmon), null, null));
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // An unreadable registry key: Sysmon is not watched.
        }
        return targets;
    }

    private LogForgetResult ForgetInLogs(Func<string, bool> drop)
    {
        var own = _fileLog.Forget(drop);
        var clamd = FileLoggerProvider.ForgetInOpenLog(Path.Combine(ServiceLayout.LogDirectory, "clamd.log"), drop);
        // Removed counts add up across both logs; the failures of both are kept, so a failure in
        // one log does not hide the other's.
        return new LogForgetResult(own.Removed + clamd.Removed, [.. own.Failed, .. clamd.Failed]);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var contentRoot = ServiceLayout.FindContentRoot(out var note);
        _logger.LogInformation("GalvaLia engine starting. Content root {Root}, journal {Journal}, version {Version}.",
            contentRoot, ServiceLayout.JournalPath, typeof(EngineWorker).Assembly.GetName().Version);
        if (note.Length > 0)
            _logger.LogWarning("Content root: {Note}", note);
        _logger.LogInformation("Running binary: {Detail}",
            BinaryGuard.Describe(BinaryGuard.EngineStampPath, Environment.ProcessPath));

        // A floor under the thread-pool minimum, raised independently of processor count: the same
        // minimum on every machine, never lower than the default.
        ThreadPool.GetMinThreads(out var workers, out var io);
        // Math.Max keeps a machine's higher default: with 32 workers already, the floor of 16
        // leaves 32 in place. SetMinThreads returns false rather than throwing, so a refused raise
        // only logs.
        if (!ThreadPool.SetMinThreads(Math.Max(workers, EnginePoolMinimum),
                Math.Max(io, EnginePoolMinimum)))
            _logger.LogWarning("The thread-pool minimum could not be raised to {Minimum}; it stays {Workers} worker, {Io} I/O.",
                EnginePoolMinimum, workers, io);

        _poolWatch = new ThreadPoolWatch(_loggerFactory.CreateLogger<ThreadPoolWatch>());
        _poolWatch.Start();
        _memoryWatch = new MemoryWatch(_loggerFactory.CreateLogger<MemoryWatch>());
        _memoryWatch.Start();

        var userConfiguration = EngineConfiguration.Load(_logger);

        // The state files the engine writes, and the collector's public key it reads, are secured
        // under the data root; the Sysmon verification record too.
        StateGuard.Secure(ServiceLayout.DataRoot, [
            ServiceLayout.JournalPath, ServiceLayout.AuditPath,
            ServiceLayout.SuspensionRegisterPath, CollectorTelemetry.PublicKeyPath],
            _logger, extraPaths: [SysmonVerification.VerifiedPath]);

        // "Own programs" this machine runs: a program under this install layout never matches a
        // rule.
        var installRoot = ServiceLayout.InstallRoot(AppContext.BaseDirectory);
        if (installRoot is null)
            _logger.LogInformation("Own programs: none recognised (not an installed layout); " +
                                   "every rule match is raised.");
        else
            _logger.LogInformation(
                "Own programs: rule matches on processes under {Folder} are not raised.", installRoot);

        var options = new EngineOptions
        {
            ContentRoot = contentRoot,
            // Derived from the binary's location: absent when this is not an installed copy.
            OwnProgramFolder = installRoot,
            JournalPath = ServiceLayout.JournalPath,
            // Roots the service watches in addition to the content folder.
            ExtraWatchedDirectories = userConfiguration.ExistingWatchDirectories(_logger),
            // The user's scan exclusions that are usable.
            UserScanExclusions = userConfiguration.UsableScanExclusions(_logger),
            // The reasoning context size, and the severity at which explanations start.
            ReasoningContextSize = userConfiguration.ReasoningContextSize,
            ExplainMinimumSeverity = userConfiguration.ExplainThreshold(_logger),
            // And its thread count.
            ReasoningThreads = userConfiguration.ReasoningThreads,
            // The saved answer survives a restart.
            AutoSuspend = userConfiguration.AutoSuspendSetting(_logger),
            SaveAutoSuspend = EngineConfiguration.SaveAutoSuspend,
            // Log entries are evidence too: forgetting reaches the service's own log and clamd's.
            ForgetLogEntries = ForgetInLogs,
            WindowStorePath = ServiceLayout.WindowStorePath,
            EnableResponse = true,
            // A service evaluates the real thing.
            HoldDetectionUntilFullyProtected = true,
        };

        _engine = new EngineHost(options,
            _loggerFactory.CreateLogger<EngineHost>());
        // The engine is started before either server opens, so no query or command reaches an
        // engine that has not started.
        await _engine.StartAsync(stoppingToken).ConfigureAwait(false);

        // The engine's IPC server.
        _ipc = new EngineIpcServer(_engine, _loggerFactory.CreateLogger<EngineIpcServer>());
        _ipc.Start();

        // Commands — on a server of their own.
        _commands = new EngineCommandServer(_engine, _loggerFactory.CreateLogger<EngineCommandServer>());
        _commands.Start();

        // Watch the services the install must not lose. Started only when the service runs from an
        // installed copy: a development run's service watches nothing.
        if (installRoot is not null)
        {
            // GuardTargets reads the registry and the service configuration once, here; targets
            // are fixed for the life of this run.
            _guard = new ServiceGuard("the engine", GuardTargets(_engine, installRoot),
                _loggerFactory.CreateLogger("ServiceGuard"));
            // The engine gets the guard's status before the guard starts.
            _engine.SetServiceGuard(_guard.Status);
            _guard.Start();
        }
        else
        {
            _logger.LogInformation("Service guard: not started (not an installed copy).");
        }

        // A replay run: recorded telemetry driven through this live engine rather than captured; and a
        // live one: it reads the collector's telemetry.
        var replayPath = Environment.GetEnvironmentVariable("AEGIS_REPLAY");
        if (!string.IsNullOrWhiteSpace(replayPath))
            _logger.LogWarning("Running on REPLAY telemetry from {Path}, not live capture.", replayPath);
        // A non-blank AEGIS_REPLAY replaces live capture entirely; both branches share the
        // stopping token, so both loops end with the host.
        var telemetryTask = string.IsNullOrWhiteSpace(replayPath)
            ? new CollectorTelemetry(_engine,
                    _loggerFactory.CreateLogger<CollectorTelemetry>()).RunAsync(stoppingToken)
            : new ReplayTelemetry(_engine, replayPath, logger: _loggerFactory
                .CreateLogger<ReplayTelemetry>()).RunAsync(stoppingToken);

        // The engine's tick, once a second, until the host stops.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // WaitForNextTickAsync throws on cancellation, so the loop normally leaves through the
            // catch below, not by returning false. A tick that overruns a second is not run twice.
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
                _engine.Tick();
        }
        catch (OperationCanceledException)
        {
            // Host shutdown.
        }
        // Shutdown runs after the loop ends however it ended; the stopping token is not passed on,
        // so the flush and waits below are not cut short by the cancellation that ended the loop.
        await ShutdownAsync(telemetryTask).ConfigureAwait(false);
    }

    /// <summary>
    /// The orderly engine stop: flush open windows, settle pending explanations, close the servers,
    /// give the telemetry loop a bounded wait, then dispose everything.
    /// </summary>
    private async Task ShutdownAsync(Task telemetryTask)
    {
        _logger.LogInformation("GalvaLia engine stopping.");
        try
        {
            // The flush comes first, while servers and telemetry are still up; a failure is logged
            // and shutdown continues, so the servers and engine are still disposed.
            var flushed = _engine!.FlushOpenWindows(TimeSpan.FromSeconds(12));
            _logger.LogInformation("Shutdown flush closed {Count} open window(s).", flushed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Shutdown flush failed; recent detections may have been lost.");
        }
        // Then settle whatever's left of the explanation queue.
        var (aborted, resume) = _engine!.SettlePendingForShutdown();
        if (aborted + resume > 0)
            _logger.LogInformation(
                "{Resume} explanation(s) will resume at the next start; {Settled} could not be kept.",
                resume, aborted);

        if (_commands is not null) await _commands.DisposeAsync().ConfigureAwait(false);
        if (_ipc is not null) await _ipc.DisposeAsync().ConfigureAwait(false);
        try
        {
            // The telemetry wait is capped at three seconds; a loop that has not finished by then
            // is left running while disposal proceeds.
            await telemetryTask.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            // The loop exits after its current wait; shutdown must not grow an unbounded deadline.
        }
        _guard?.Dispose();
        // The engine is disposed after the servers and the guard that hold it, and before the
        // watches, which keep reporting until the end.
        _engine!.Dispose();
        _poolWatch?.Dispose();
        _memoryWatch?.Dispose();
        _logger.LogInformation("GalvaLia engine stopped.");
    }
}
