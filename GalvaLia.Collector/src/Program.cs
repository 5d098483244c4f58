/*
 * Acts as the collector's entry point: it handles a command-line verb, or otherwise builds and
 * runs a generic host that works both from a console and under the Service Control Manager. Before
 * the host starts, Main stamps the running binary and tries to raise process priority. BuildHost
 * registers the whole pipeline as singletons. An integrity module holds an Ed25519 signer whose
 * key comes from a DPAPI key store. A two-stage filter uses frequency limits and PID sampling. A
 * named-pipe server is sized from configuration and machine memory, and one EventSink is shared by
 * the enrichment pipeline, ETW, Sysmon and an optional WFP bridge. Factory registrations run on
 * first resolution, not at build time.
 */
using System.ComponentModel;
using System.Diagnostics;
using GalvaLia.Collector.Configuration;
using GalvaLia.Collector.Enrichment;
using GalvaLia.Collector.Etw;
using GalvaLia.Collector.Filtering;
using GalvaLia.Collector.Integrity;
using GalvaLia.Collector.Ipc;
using GalvaLia.Collector.Platform;
using GalvaLia.Collector.ServiceInstaller;
using GalvaLia.Collector.Sysmon;
using GalvaLia.Collector.Wfp;
using GalvaLia.Common.Filtering;
using GalvaLia.Common.Logging;
using GalvaLia.Common.Platform;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.Extensions.Options;

namespace GalvaLia.Collector;

public static class Program
{
    /// <summary>
    /// This one value is used as the SCM service name at install and uninstall, as the event log
    /// source, and as the hosted Windows service name, so all three stay in agreement.
    /// </summary>
    public const string ServiceName        = "GalvaLia.Collector";
    public const string ServiceDisplayName = "GalvaLia Collector (M2)";
    public const string ServiceDescription = "GalvaLia Local — telemetry collection (ETW + Sysmon + WFP), integrity signing, and signed event pipe.";

    public static async Task<int> Main(string[] args)
    {
        // Verb dispatch — same shape as before so existing muscle memory still works.
        if (args.Length > 0)
        {
            // Verbs are matched case-insensitively, so "INSTALL" and "Install" both install; any
            // unrecognised first argument falls through with args untouched and goes to the host
            // builder.
            switch (args[0].ToLowerInvariant())
            {
                case "install":
                    // The installer's exit code is returned directly and no host is built for this
                    // verb.
                    return InstallCommand.Run(ServiceName, ServiceDisplayName, ServiceDescription);
                case "uninstall":
                    return UninstallCommand.Run(ServiceName);
                case "version":
                case "--version":
                case "-v":
                    Console.WriteLine($"GalvaLia.Collector {typeof(Program).Assembly.GetName().Version}");
                    return 0;
                case "help":
                case "--help":
                case "-h":
                    PrintHelp();
                    return 0;
                case "run":
                    // "run" is stripped so the remaining arguments reach the host as
                    // configuration; for example "run --Collector:Wfp:EnableBridge=false" passes
                    // only the second argument on.
                    args = args.Skip(1).ToArray();
                    break;
                // Otherwise fall through to host mode (handles SCM + console).
            }
        }

        try
        {
            // The stamp is written inside the outer try, so a failure here is reported as FATAL
            // and the process exits with 1 before any host is built.
            RunningBinary.Stamp(CollectorStampPath);
            try
            {
                // Raising priority is best effort: only Win32Exception and
                // InvalidOperationException are absorbed here, and any other exception reaches the
                // outer catch and ends startup.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                Console.Error.WriteLine("Could not raise collector priority: " + ex.Message);
            }

            // RunAsync completes when the host stops, such as on Ctrl+C or a service stop, and the
            // process then exits with 0.
            await BuildHost(args).RunAsync().ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex)
        {
            // Failures go to standard error rather than through ILogger, because the host and its
            // logging providers may not exist yet when the exception is thrown.
            Console.Error.WriteLine("FATAL: " + ex.GetType().Name + ": " + ex.Message);
            Console.Error.WriteLine(ex.StackTrace);
            return 1;
        }
    }

    public static IHost BuildHost(string[] args)
    {
        // The application builder loads its default configuration sources, which include the args
        // passed here, so "--Collector:..." switches override the configured settings.
        var host = Host.CreateApplicationBuilder(args);

        // The "Collector" section is bound once here; each factory below reads its own subsection
        // through IOptions at the moment it is first resolved.
        host.Services.Configure<CollectorOptions>(host.Configuration.GetSection("Collector"));
        host.Services.AddSingleton<IPlatformCapabilities, WindowsCapabilitiesProvider>();

        // Integrity module — runs before any signing happens.
        host.Services.AddSingleton(sp =>
        {
            var caps = sp.GetRequiredService<IPlatformCapabilities>();
            var opts = sp.GetRequiredService<IOptions<CollectorOptions>>().Value.Integrity;
            var log  = sp.GetRequiredService<ILogger<TelemetryIntegrityModule>>();

            // The UseLocalMachineScope flag picks which Scope the key store is created with; the
            // directory and file names come straight from the Integrity options.
            var scope = opts.UseLocalMachineScope ? Scope.LocalMachine : Scope.CurrentUser;
            var keyStore = new DpapiKeyStore(
                keyDirectory: opts.KeyDirectory,
                sealedKeyFilename: opts.SealedKeyFile,
                publicKeyFilename: opts.PublicKeyFile,
                scope: scope);

            // Load or generate the Ed25519 keypair.  The private key is plaintext only
            // inside this block — it is wrapped in an Ed25519Signer and the array is
            // zeroed once storage is done.  Everything downstream holds only the signer.
            byte[] privateKey;
            byte[] publicKey;
            // The first run generates and persists a key pair, and later runs reload it, so the
            // logged public-key fingerprint stays the same across restarts as long as the key
            // files remain.
            if (keyStore.KeyExists)
            {
                (privateKey, publicKey) = keyStore.Load();
                if (log.IsEnabled(LogLevel.Information)) log.IntegrityKeyLoaded(Ed25519Signer.Fingerprint(publicKey));
            }
            else
            {
                (privateKey, publicKey) = Ed25519Signer.GenerateKeyPair();
                // The key pair is saved before the signer is built; if Save throws, the factory
                // fails and so does anything that resolves the integrity module.
                keyStore.Save(privateKey, publicKey);
                if (log.IsEnabled(LogLevel.Information)) log.IntegrityKeyGenerated(Ed25519Signer.Fingerprint(publicKey));
            }

            var signer = new Ed25519Signer(privateKey, publicKey);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(privateKey);

            return new TelemetryIntegrityModule(signer, 0L);
        });

        // Filter + sampling.
        host.Services.AddSingleton<StaticAllowList>();
        // FilterStats is a singleton, so every component that takes it counts into the same
        // instance.
        host.Services.AddSingleton<FilterStats>();
        host.Services.AddSingleton(sp =>
        {
            var opts = sp.GetRequiredService<IOptions<CollectorOptions>>().Value.Filter;
            // The window is configured in whole seconds; for example FrequencyWindowSeconds of 10
            // with FrequencyMaxPerProcess of 50 gives a 10-second window with a per-key cap of 50.
            return new FrequencyFilter(
                window:        TimeSpan.FromSeconds(opts.FrequencyWindowSeconds),
                maxPerKey:     opts.FrequencyMaxPerProcess);
        });
        host.Services.AddSingleton(sp =>
        {
            var opts = sp.GetRequiredService<IOptions<CollectorOptions>>().Value.Filter;
            return new PidSamplingController(
                targetCpuPercent: opts.TargetCpuPercent,
                minRate:          opts.MinSamplingRate,
                maxRate:          opts.MaxSamplingRate);
        });
        // TwoStageFilter gets its constructor dependencies from the singletons registered above.
        host.Services.AddSingleton<TwoStageFilter>();

        // ---------------------------------------------------------------
        // Event pipe — the queue depth and the no-consumer backlog are
        // sized from the configured values and the machine's memory.
        // ---------------------------------------------------------------
        host.Services.AddSingleton(sp =>
        {
            var ipc = sp.GetRequiredService<IOptions<CollectorOptions>>().Value.Ipc;
            var log = sp.GetRequiredService<ILogger<PipeServer>>();
            // The default large-event budget is passed alongside the configured values and the machine's total
            // memory; the resolved depth and per-client large-event budget, not the raw options, are what
            // the pipe server receives.
            var (queueDepth, clientLargeBudgetBytes, sizing) = IpcSizing.Resolve(
                ipc.PerClientQueueDepth,
                ipc.PerClientLargeEventMb,
                LargeEvents.DefaultBudgetMb,
                IpcSizing.MachineMemoryBytes());
            // The resolved sizing is logged once, when the pipe server is first resolved, which
            // shows the values actually in use rather than the raw options.
            log.LogInformation("Event pipe: {Sizing}.", sizing);
            // The pipe name is fixed and versioned, so clients must connect to exactly this name.
            return new PipeServer(
                "GalvaLia.Collector.SignedEvents.v1",
                ipc.MaxConcurrentClients,
                queueDepth,
                log,
                ipc.NoConsumerBacklog,
                clientLargeBudgetBytes,
                ipc.NoConsumerBacklogLargeEventMb);
        });

        host.Services.AddSingleton<EventSink>();

        // IEventSink — derived from the concrete EventSink registration above so both
        // injection paths (`EventSink` and `IEventSink`) share one instance.
        host.Services.AddSingleton<IEventSink>(
            sp => sp.GetRequiredService<EventSink>());

        // Enrichment chain. ImageEnricher is constructed manually with no source
        // and an optional logger (resolved via GetService).
        host.Services.AddSingleton(sp =>
            new ImageEnricher(
                logger: sp.GetService<ILogger<ImageEnricher>>(),
                source: null));
        // The callback looks up IEventSink each time an envelope is enriched. That lookup always
        // yields the shared EventSink singleton, and it is deferred until the first enriched
        // event.
        host.Services.AddSingleton(sp =>
            new EnrichmentPipeline(
                imageEnricher: sp.GetRequiredService<ImageEnricher>(),
                onEnriched: envelope => sp.GetRequiredService<IEventSink>().Submit(envelope),
                logger:   sp.GetService<ILogger<EnrichmentPipeline>>()));

        // ETW consumer.
        host.Services.AddSingleton(sp => new EtwSession(
            sp.GetRequiredService<IOptions<CollectorOptions>>(),
            sp.GetRequiredService<IPlatformCapabilities>(),
            sp.GetRequiredService<IEventSink>(),
            sp.GetRequiredService<ILogger<EtwSession>>(),
            sp.GetRequiredService<EnrichmentPipeline>()));

        // Sysmon EventLog listener.
        host.Services.AddSingleton<SysmonEventListener>();

        // WFP bridge — forwards events to the EventSink.
        // Disabled when Collector:Wfp:EnableBridge = false.
        var wfpEnabled = host.Configuration.GetSection("Collector").GetSection("Wfp")
                             .GetValue<bool>("EnableBridge", true);
        // The bridge defaults to enabled when the key is absent. When it is set to false, no
        // WfpBridge registration exists in the container.
        if (wfpEnabled)
        {
            host.Services.AddSingleton(sp =>
            {
                var sink  = sp.GetRequiredService<IEventSink>();
                var log   = sp.GetRequiredService<ILogger<WfpBridge>>();
                return new WfpBridge(sink, log, Environment.MachineName);
            });
        }

        // Worker starts when the host runs and is the hosted service this method registers.
        host.Services.AddHostedService<Worker>();

        host.Services.AddLogging(b =>
        {
            // Clearing the providers first leaves only the console and Application event log
            // providers, which avoids duplicate output from the defaults.
            b.ClearProviders();
            b.AddConsole();
            b.AddEventLog(settings =>
            {
                // The event log source matches the service name so entries can be traced to this
                // service.
                settings.SourceName = ServiceName;
                settings.LogName    = "Application";
            });
        });

        // Service integration is added only when the process was started by the SCM; foreground
        // runs keep the default console lifetime and Ctrl+C handling.
        if (WindowsServiceHelpers.IsWindowsService())
        {
            host.Services.AddWindowsService(o => o.ServiceName = ServiceName);
        }

        return host.Build();
    }

    /// <summary>
    /// This prints usage text for the verbs that Main handles; Main then returns 0 for the help
    /// verb.
    /// </summary>
    private static void PrintHelp()
    {
        Console.WriteLine("GalvaLia Collector — Milestone 2");
        Console.WriteLine();
        Console.WriteLine("Usage:");
        Console.WriteLine("  GalvaLia.Collector.exe                Run in foreground (interactive)");
        Console.WriteLine("  GalvaLia.Collector.exe run            Same as above (explicit)");
        Console.WriteLine("  GalvaLia.Collector.exe install        Install as a Windows Service");
        Console.WriteLine("  GalvaLia.Collector.exe uninstall      Uninstall the Windows Service");
        Console.WriteLine("  GalvaLia.Collector.exe version        Print version and exit");
        Console.WriteLine("  GalvaLia.Collector.exe help           Print this message");
        Console.WriteLine();
        Console.WriteLine("Foreground runs require Administrator.  The service runs as LocalSystem.");
        Console.WriteLine("WFP visibility/blocking requires the GalvaLiaCallout driver (see");
        Console.WriteLine("scripts\\install-callout.ps1 to install).  The Collector runs without it,");
        Console.WriteLine("with ETW + Sysmon producing events as in M1.");
    }

    /// <summary>
    /// The newest collector this install has run, as stamped at startup.
    /// </summary>
    public static string CollectorStampPath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "GalvaLia", "running-collector.json");
}
