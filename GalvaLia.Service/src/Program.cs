using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;

namespace GalvaLia.Service;

/// <summary>
/// Entry point for the Aegis engine.
///
/// The same executable runs in two modes because both matter:
///
///   1. Under the Service Control Manager, as SYSTEM. This is the real
///      deployment — the engine must keep running when nobody is logged on
///      (see <see cref="ServiceControl"/>).
///   2. With <c>run</c>, as an ordinary foreground process. This is what lets
///      an operator, and CI, exercise every line of the engine without
///      installing anything.
///
/// The two paths share one host builder, so what runs in the foreground is
/// bit-for-bit what the service runs. A mode that only ever runs under service
/// control is a mode nobody tested.
/// </summary>
public static class Program
{
    /// <summary>
    /// The installed service's name.
    /// </summary>
    public const string ServiceName = "GalvaLia.Engine";

    public const string DisplayName = "GalvaLia Engine";
    public const string Description =
        "GalvaLia Local - Sigma detection, reasoning windows, local model explanation, and "
        + "real-time file scanning. Consumes the GalvaLia Collector event stream.";

    /// <summary>
    /// Exit codes: 0 means success, 1 means failure and 2 means a usage error. Every command except
    /// "run" returns its own code straight from the first switch.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // With no arguments the help is printed, but the exit is 2 and not 0. A script that calls
        // the tool without a command therefore sees a failure.
        if (args.Length == 0)
        {
            PrintHelp();
            Console.Error.WriteLine();
            Console.Error.WriteLine(
                "No command given. The engine runs as the GalvaLia.Engine service; to run it by hand,");
            Console.Error.WriteLine("use 'aegis-service run' from an elevated prompt.");
            return 2;
        }

        // Before a command answers from the journal, the incidents or the
        // detections, report whether this copy is the product's own binary.
        // A wrong place is not a wrong answer to those questions — it is a
        // false one. The commands exempted below skip the check.
        if (args.Length > 0)
        {
            // This starts as true so that exempt commands skip the guard and can never be refused
            // by it.
            bool identified = true;
            switch (args[0].ToLowerInvariant())
            {
                case "run":
                case "install":
                case "run-bounded" or "close-windows":
                case "--help" or "-h" or "/?":
                    // Exempt from the binary check.
                    break;
                default:
                    // BinaryGuard.Report writes its finding to stderr. For every command other
                    // than selftest the result is only reported and the command still runs.
                    identified = BinaryGuard.Report(Console.Error);
                    break;
            }

            // Only selftest is refused on a failed identification. The other non-exempt commands
            // go on after the report.
            if (!identified && args[0].ToLowerInvariant() == "selftest")
            {
                Console.Error.WriteLine(
                    "selftest REFUSED: the running service is not the binary on disk. Its answers would describe "
                    + "code that is not deployed.");
                return 1;
            }
        }

        // "run" is the only case that breaks out of this switch to reach the host below. Every
        // other case returns here.
        switch (args[0].ToLowerInvariant())
        {
            // Under the SCM as SYSTEM, or by hand from an elevated prompt. Either
            // way: one engine, one incident Stop, one on-disk view.
            case "run":
                break;

            case "install":
                return ServiceControl.Install();

            case "uninstall":
                return ServiceControl.Uninstall();

            case "status":
                return ServiceControl.Status();

            case "selftest":
                return await SelfTestCommand.RunAsync(args).ConfigureAwait(false);

            case "uninstall-quarantine":
                // Disposal, not restore-with-overwrite. See UninstallQuarantineCommand.
                return UninstallQuarantineCommand.Run(args);

            case "quarantine":
                return QuarantineCommand.Run(args);

            case "assess":
                return AssessCommand.Run(args);

            case "demo":
                return DemoCommand.Run(args);

            case "sysmon-verify":
                return SysmonVerifyCommand.Run(args);

            case "sysmon-rules":
                return SysmonRulesCommand.Run(args);

            // Whether an identity can reach the engine's PIPE over the SAME
            // path a GUI uses — admitted to the endpoint and able to connect
            // to it.
            case "pipe-check":
                return await PipeCheckCommand.RunAsync(args).ConfigureAwait(false);

            case "sysmon-config":
                return SysmonConfigCommand.Run(args);

            case "process":
                return ProcessCommand.Run(args);

            // Keeps a program, and every program it starts, for a limited time
            // and ends it. Setup uses it: whoever started something must also be
            // the one who ends it, and a process cannot hand that off.
            case "run-bounded":
                return BoundedRunCommand.Run(args);

            case "close-windows":
                // This needs exactly one argument. NumberStyles.None rejects a sign, whitespace
                // and separators, so "-5", " 5" and "1,000" all fail. Zero is rejected as well.
                // Any rejection returns -1 rather than a count of windows.
                return args.Length == 2
                    && int.TryParse(args[1], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var pid)
                    && pid > 0
                    ? GalvaLia.Response.ProcessControl.CloseWindowsOf(pid)
                    : -1; // not a command code: a pid Setup did not give us

            case "guard":
                return GuardCommand.Run(args);

            case "--help" or "-h" or "/?":
                PrintHelp();
                return 0;

            default:
                Console.Error.WriteLine($"Unknown command '{args[0]}'.");
                PrintHelp();
                return 2;
        }

        // Only "run" reaches this point. Building and running the host share one catch, so a
        // failure in either gives exit code 1.
        try
        {
            await RunAsync(args).ConfigureAwait(false);
            return 0;
        }
        catch (Exception exception)
        {
            // Best effort: the host has usually already logged this, but a
            // failure while BUILDING the host is not inside the host's own
            // logging and must still land somewhere recoverable after a crash.
            TryWriteEventLog($"GalvaLia Engine terminated: {exception}", EventLogEntryType.Error);
            Console.Error.WriteLine(exception);
            return 1;
        }
    }

    /// <summary>
    /// The service worker is hosted as a hosted service rather than being the
    /// whole program.
    ///
    /// Alternative rejected: a bare <c>while (!Environment.HasShutdownStarted)</c>
    /// loop with <c>Thread.Sleep</c> looks like less ceremony, but it puts the
    /// worker outside <c>IHost</c> shutdown — no graceful <c>StopAsync</c>, no
    /// cancellation token, no <c>StopTimeout</c>. Stopping the service becomes
    /// "the SCM kills the process" instead of "the host winds down cleanly and
    /// the SCM is told so".
    ///
    /// Whatever is still running when the shutdown timeout runs out gets cut
    /// off mid-flight. The boundary, the batches it has enqueued but not yet
    /// committed and the quarantine release being written all go through that
    /// shutdown, so the host is given 40 seconds for it.
    ///
    /// The foreground path shares the same builder, so the same bound is what
    /// you observe when you run <c>aegis-service run</c>.
    /// </summary>
    private static async Task RunAsync(string[] args)
    {
        // The log directory is created before FileLoggerProvider opens engine.log inside it.
        Directory.CreateDirectory(ServiceLayout.LogDirectory);

        // Boot-loop guard FIRST, before anything else loads.
        BinaryGuard.StampEngine();

        string priority;
        try
        {
            using var self = Process.GetCurrentProcess();
            // Raising the priority can throw Win32Exception without the needed rights, or
            // InvalidOperationException if the process is unavailable. Both are caught below and
            // recorded as the priority text.
            self.PriorityClass = ProcessPriorityClass.AboveNormal;
            // Refresh drops the cached process values, so the read below comes from the process
            // and not from the object's cache.
            self.Refresh();
            // The OBSERVED class, not the requested one: setting a priority and
            // believing the set is how a log ends up recording the intent.
            priority = self.PriorityClass.ToString();
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            // The error message is kept in the text so the warning logged later says why the class
            // did not change.
            priority = "unchanged (" + error.Message + ")";
        }

        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.AddHostedService<EngineWorker>();
        // ClearProviders removes the builder's default providers. After this, logging goes only to
        // the console, engine.log and the Event Log source added here.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();

        // engine.log is written here, not discovered, because the service is
        // the one process guaranteed to exist.
        var fileLogger = new FileLoggerProvider(Path.Combine(ServiceLayout.LogDirectory, "engine.log"));
        builder.Logging.AddProvider(fileLogger);
        // Registering the same instance in the container lets other services resolve the provider
        // that is already writing engine.log, instead of getting a second one.
        builder.Services.AddSingleton(fileLogger);

        // Windows Event Log receives errors and above, so a crashed service
        // still leaves a trace.
        if (Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService() || OperatingSystem.IsWindows())
        {
            builder.Logging.AddEventLog(settings =>
            {
                settings.SourceName = DisplayName;
                settings.LogName = "Application";
                // Only Error and Critical reach the Event Log. Information and Warning stay in the
                // console and engine.log.
                settings.Filter = (_, level) => level >= LogLevel.Error;
            });
        }

        builder.Services.Configure<HostOptions>(options =>
        {
            // The 40 seconds covers the whole stop of every hosted service. Work still running
            // when it runs out is abandoned.
            options.ShutdownTimeout = TimeSpan.FromSeconds(40);
        });

        // Naming the service here is what lets the host report a runtime
        // identical to the registration.
        builder.Services.AddWindowsService(options => { options.ServiceName = ServiceName; });

        // Disposing the host after RunAsync returns also disposes the services it owns.
        using var host = builder.Build();

        var startup = host.Services.GetRequiredService<ILoggerFactory>()
            .CreateLogger("EngineStartup");
        // This compares against the enum name. Any other class, or the "unchanged (...)" text from
        // a failure, is logged as a warning.
        if (priority == "AboveNormal")
        {
            startup.LogInformation(
                "Engine process priority: {Priority}, so detection keeps pace under CPU load.", priority);
        }
        else
        {
            startup.LogWarning(
                "Engine process priority: {Priority}. Under CPU load detection and containment can lag.",
                priority);
        }

        // This returns once the host has stopped, whether by a service stop or by Ctrl+C in the
        // foreground.
        await host.RunAsync().ConfigureAwait(false);
    }

    private static void TryWriteEventLog(string message, EventLogEntryType type)
    {
        try
        {
            // SourceExists can throw without the rights to search the event logs. That lands in
            // the empty catch, and the message still reaches stderr in Main.
            if (!EventLog.SourceExists(DisplayName))
            {
                return;
            }

            // The write goes only to a source that already exists. This method never creates one.
            EventLog.WriteEntry(DisplayName, message, type);
        }
        catch (Exception)
        {
            // No source means the service was never installed; nothing to do.
        }
    }

    private static void PrintHelp()
    {
        Console.WriteLine("aegis-service - the GalvaLia detection engine");
        Console.WriteLine();
        Console.WriteLine("Usage:");
        Console.WriteLine("  aegis-service install     Register the service (elevated). Auto-start, restarts on failure.");
        Console.WriteLine("  aegis-service uninstall   Stop and remove the service (elevated).");
        Console.WriteLine("  aegis-service status      Report whether the service is installed and running.");
        Console.WriteLine("  aegis-service selftest    Ask the running product what it can do. Non-zero if degraded.");
        Console.WriteLine("                            --json for machine-readable output.");
        Console.WriteLine("  aegis-service run         Run in the foreground. Identical behaviour, easier to debug.");
        Console.WriteLine();
        Console.WriteLine("  aegis-service quarantine list             What is quarantined, and where it came from.");
        Console.WriteLine("  aegis-service quarantine restore <id>     Put a file back. Verified by hash first.");
        Console.WriteLine("  aegis-service quarantine delete <id>      Permanent. Not recoverable.");
        Console.WriteLine("  aegis-service quarantine actions          Every action taken, and who asked for it.");
        Console.WriteLine();
        Console.WriteLine("  aegis-service process list                What is suspended, and what fired on it.");
        Console.WriteLine("  aegis-service process resume <id|pid>     Put a suspended process back.");
        Console.WriteLine("  aegis-service process resume-all          Release everything held.");
        Console.WriteLine("  aegis-service process end-all             End everything held. Not reversible.");
        Console.WriteLine("  aegis-service process suspend <pid>       Freeze one by hand. Reversible.");
        Console.WriteLine();
        Console.WriteLine("  aegis-service assess                      Read-only: is this machine able to run us?");
        Console.WriteLine("                                            Execution policy, AppLocker, WDAC, ASR, Sysmon.");
        Console.WriteLine("  aegis-service demo <step>                 Run a demo step. No PowerShell, so no");
        Console.WriteLine("                                            execution policy can stop it.");
        Console.WriteLine("                                            check|installer|chain|lolbin|eicar|all|clean");
        Console.WriteLine("  aegis-service sysmon-verify               Cause every Sysmon event the rules need");
        Console.WriteLine("                                            and prove it comes back. Non-zero if any");
        Console.WriteLine("                                            was caused and did not arrive.");
        Console.WriteLine("  aegis-service pipe-check                  Can this account reach the engine the way");
        Console.WriteLine("                                            the GUI does? Run it from a normal prompt.");
        Console.WriteLine("  aegis-service sysmon-config render <file> Write this installation's bin folder into");
        Console.WriteLine("                                            the Sysmon configuration template, in place.");
        Console.WriteLine("  aegis-service sysmon-rules [--list]       How many shipped rules can fire only with");
        Console.WriteLine("                                            Sysmon. The installer build reads it.");
        Console.WriteLine("  aegis-service guard hold [minutes] [reason] Before stopping GalvaLia services on purpose:");
        Console.WriteLine("                                            the service guard leaves them stopped that long");
        Console.WriteLine("                                            (default 60, at most 1440). Elevated.");
        Console.WriteLine("  aegis-service guard release|status        End the hold; show it and the services.");
        Console.WriteLine("  aegis-service run-bounded --seconds N [--stop-file F] [--exit-file F] [--status-file F] -- <program> [args]");
        Console.WriteLine("                                            Run a program; end it and its children");
        Console.WriteLine("                                            after N seconds (exit 1460) or when F");
        Console.WriteLine("                                            appears (exit 1462). Setup uses it.");
        Console.WriteLine("  aegis-service close-windows <pid>         Ask a program's windows on this desktop to");
        Console.WriteLine("                                            close. Exit code: windows asked. The engine");
        Console.WriteLine("                                            uses it for an incident's Stop button.");
        Console.WriteLine();
            Console.WriteLine("  A suspended process STAYS suspended across a service restart, an upgrade");
            Console.WriteLine("  and an uninstall. Only a person resumes one.");
            Console.WriteLine();
        Console.WriteLine("Logs: " + ServiceLayout.LogDirectory);
        Console.WriteLine("Journal: " + ServiceLayout.JournalPath);
        Console.WriteLine();
        Console.WriteLine("The engine consumes the GalvaLia.Collector event pipe and publishes detections");
        Console.WriteLine("on GalvaLia.Engine.Detections.v1. It runs whether or not a GUI is attached.");
    }
}
