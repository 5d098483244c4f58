using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Text;
using GalvaLia.Common.Events;
using GalvaLia.Engine;
using GalvaLia.Engine.Contract;
using GalvaLia.Engine.Ipc;

namespace GalvaLia.Service;

/// <summary>
/// Asks the running engine a single question: what is the state of every protection you claim
/// to provide?
/// </summary>
/// <remarks>
/// <para>
/// An installer that exits 0 must mean the product is actually protecting the machine. It cannot
/// answer that by checking that files exist, so this command asks the thing that would know, the
/// engine, and turns its answer into an exit code.
/// </para>
/// <para>
/// The set of components is not hardcoded here. It is whatever the engine's status reports, so
/// adding a subsystem to the engine adds it to this check with no change in the installer. The
/// known <i>transient</i> states are matched by name, and any state that is none of healthy,
/// transient, advisory or deliberately degraded fails the install.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class SelfTestCommand
{
    /// <summary>How long to wait for a named pipe that may be queued behind another client.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// How long the install is patient with a subsystem that is still working through a backlog.
    /// Patience is for <i>transient</i> states only: any other state is reported as soon as the
    /// engine answers.
    /// </summary>
    private static readonly TimeSpan SettleTimeout = TimeSpan.FromMinutes(5);

    /// <summary>The states that mean "working, right now" rather than "stuck".</summary>
    private static readonly string[] TransientStates = ["catching up", "loading"];

    /// <summary>Subsystems whose "degraded" state is expected, with the reason it is.</summary>
    private static readonly Dictionary<string, string> ExpectedDegradation = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Sigma rules"] = "some rules need telemetry this build does not collect, which the census reports on purpose"
    };

    /// <summary>
    /// The name the settle loop waits on while the engine has not yet counted a newer Sysmon proof.
    /// </summary>
    public const string SysmonProofName = "the engine counting the new Sysmon proof";

    /// <summary>
    /// Name of the row <see cref="SysmonDeliveryVerdict"/> emits, and the key its advice is found by.
    /// </summary>
    public const string SysmonDeliveryName = "Sysmon delivery";

    /// <summary>
    /// Whether the engine has been shown a Sysmon proof since the one on disk was written. A proof
    /// written <i>after</i> the engine last probed is one the engine cannot be counting yet.
    /// </summary>
    public static bool SysmonProofCounted(DateTimeOffset? probedAt, DateTimeOffset? proofWrittenAt)
        => !proofWrittenAt.HasValue || (probedAt is { } p && p >= proofWrittenAt.Value);

    /// <summary>
    /// When <c>sysmon-verify</c> last wrote its proof, or <c>null</c> if it never has (nothing to
    /// be out of sync with). A proof that cannot even be <i>seen</i> is one the engine cannot be
    /// counting.
    /// </summary>
    private static DateTimeOffset? SysmonProofWrittenAt()
    {
        try
        {
            FileInfo info = new(SysmonVerification.VerifiedPath);
            return info.Exists ? new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // MaxValue makes SysmonProofCounted return false for any probe time, so an unreadable
            // proof is waited on and then reported rather than assumed counted. SysmonProofRow
            // also keys on this exact value to print "could not be read".
            return DateTimeOffset.MaxValue; // a proof nobody can stat cannot have been counted
        }
    }

    /// <summary>
    /// The row reporting a Sysmon proof the engine has not counted, or <c>null</c> when there is
    /// not one.
    /// </summary>
    public static SubsystemState? SysmonProofRow(DateTimeOffset? probedAt, DateTimeOffset? proofWrittenAt)
    {
        if (SysmonProofCounted(probedAt, proofWrittenAt))
            return null;
        // proofWrittenAt cannot be null here: a null proof time makes SysmonProofCounted true, so
        // this line is reached only with a value.
        string wrote = proofWrittenAt == DateTimeOffset.MaxValue
            ? "at a time that could not be read"
            : $"at {proofWrittenAt!.Value.ToLocalTime():HH:mm:ss}";
        string engine = probedAt is { } p
            ? $"its last Sysmon probe was at {p.ToLocalTime():HH:mm:ss}"
            : "it has reported no Sysmon probe";
        return new SubsystemState(
            "Sysmon proof",
            "unknown",
            $"sysmon-verify wrote its proof {wrote}, and the engine has not probed Sysmon since ({engine}), " +
            "so the rule counts above may rest on an older Sysmon state");
    }

    /// <summary>
    /// Exit codes are 0 for pass, 1 for pass with advisories only, and 2 for failure or for no
    /// status at all. The settle wait can take up to SettleTimeout, plus up to ConnectTimeout for
    /// each status read.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        bool json = args.Contains("--json", StringComparer.OrdinalIgnoreCase);
        string? outputPath = ArgumentAfter(args, "--out");

        EngineStatus? status = null;
        DateTimeOffset settleDeadline = DateTimeOffset.UtcNow + SettleTimeout;

        // One deadline for the whole wait, not one per round, so a subsystem that never settles
        // cannot buy itself more time by replying once in a while.
        HashSet<string> waitedFor = new(StringComparer.OrdinalIgnoreCase);

        while (true)
        {
            using CancellationTokenSource connect = new(ConnectTimeout);
            try
            {
                // A status read that times out is treated the same as an engine that closed the
                // stream without a status. Either way the run stops with exit 2 and does not retry
                // inside the settle loop.
                status = await ReadStatusAsync(connect.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Only the connect timeout ends up here, because no other token feeds
                // ReadStatusAsync in this loop.
                status = null;
            }

            if (status is null)
            {
                Console.Error.WriteLine(
                    $"FAILED: the engine did not report a status within {ConnectTimeout.TotalSeconds:F0}s on GalvaLia.Engine.Detections.v1.");
                Console.Error.WriteLine("  The service may not be running, or it may still be loading the model. Check: sc query GalvaLia.Engine");
                return 2;
            }

            List<string> transient = status.Subsystems
                .Where(s => TransientStates.Contains(s.State, StringComparer.OrdinalIgnoreCase))
                .Select(s => s.Name)
                .ToList();

            // A sysmon-verify proof the engine has not counted yet is one more name to wait on,
            // because only a new probe can make the rule counts trustworthy.
            SubsystemState? proof = SysmonProofRow(
                status.SysmonProbedAt,
                SysmonProofWrittenAt());
            if (proof is not null)
                transient.Add(SysmonProofName);

            // The deadline is checked after the status is read, so the last round's answer is the
            // one reported. A subsystem still transient at the deadline falls through to Problems,
            // which words it as "not settled after 5 minutes".
            if (transient.Count == 0 || DateTimeOffset.UtcNow >= settleDeadline)
                break;

            // Each name is announced once, however many ten-second rounds it stays transient. A
            // name that settles and later turns transient again is not announced a second time.
            foreach (string name in transient.Where(n => !waitedFor.Contains(n)))
            {
                waitedFor.Add(name);
                Console.WriteLine($"  waiting for {name} to settle...");
            }
            await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        }

        // A proof still uncounted when the wait ends is reported as a row of its own.
        SubsystemState? sysmonProof = SysmonProofRow(
            status.SysmonProbedAt,
            SysmonProofWrittenAt());
        if (sysmonProof is not null)
            status = status with { Subsystems = [.. status.Subsystems, sysmonProof] };

        // Exercise the GUI's pipe from a standard-user token, not from this elevated one.
        status = status with
        {
            Subsystems = [.. status.Subsystems, await GuiActionsAsync(Environment.ProcessPath!).ConfigureAwait(false)]
        };

        // Provoke one Sysmon event and see whether it reaches the engine.
        SubsystemState? delivery = await SysmonDeliveryAsync(status).ConfigureAwait(false);
        if (delivery is not null)
            status = status with { Subsystems = [.. status.Subsystems, delivery] };

        // With --out, everything the report prints is also captured and written to that file.
        StringWriter report = new();
        TextWriter stdout = Console.Out;
        TextWriter stderr = Console.Error;
        // Both streams are redirected only for the report itself. The "waiting for" lines printed
        // earlier stay out of the --out file.
        Console.SetOut(outputPath is null ? stdout : new TeeWriter(stdout, report));
        Console.SetError(outputPath is null ? stderr : new TeeWriter(stderr, report));
        int verdict;
        try
        {
            verdict = json ? ReportJson(status) : ReportText(status);
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }

        if (outputPath is not null)
        {
            try
            {
                string? directory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(outputPath, report.ToString());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The real stderr is used because the console has already been restored. A failed
                // write only warns and leaves the verdict unchanged.
                stderr.WriteLine($"WARNING: could not write the report to {outputPath}: {ex.Message}");
            }
        }

        return verdict;
    }

    /// <summary>
    /// Ask a standard user to open the engine's named pipes, and fold that answer in.
    /// </summary>
    /// <remarks>
    /// Runs this program's <c>pipe-check</c> under a standard-user token and accounts for every
    /// failure as a row with a reason rather than an exception.
    /// </remarks>
    public static async Task<SubsystemState> GuiActionsAsync(string exe, string? pipeName = null)
    {
        if (string.IsNullOrWhiteSpace(exe))
            return new SubsystemState("GUI actions", "unknown", "could not find this program's own path to run the check");

        // Without a pipe name the check targets the default pipe.
        string command = pipeName is null ? "pipe-check" : $"pipe-check --pipe {pipeName}";
        StandardUserRun.Result run = await StandardUserRun.RunAsync(exe, command, TimeSpan.FromSeconds(60))
            .ConfigureAwait(false);
        if (!run.Ran)
            return new SubsystemState("GUI actions", "unknown",
                $"could not be checked from a standard-user token ({run.Why}), so it is NOT established that an ordinary user can act from the GUI");

        // TrimEntries also strips a trailing '\r', so output with CRLF line endings still matches
        // the field prefixes.
        string[] lines = run.Output.Split('\n', StringSplitOptions.TrimEntries);
        // Field returns the text after the first line starting with key, trimmed. The keys are
        // passed with their exact padding, as in "detail  :".
        string? Field(string key)
            => Array.Find(lines, l => l.StartsWith(key, StringComparison.Ordinal)) is { } hit
                ? hit[key.Length..].Trim()
                : null;

        // Both markers are checked because "NOT REACHED" itself contains "REACHED:" only if a
        // colon follows it. Requiring that the negative phrase is absent keeps a refusal from
        // counting as reached.
        bool reached = run.Output.Contains("REACHED:", StringComparison.Ordinal)
            && !run.Output.Contains("NOT REACHED", StringComparison.Ordinal);

        return reached
            ? new SubsystemState("GUI actions", "live", $"a standard user reaches the engine (checked as {Field("account :") ?? ""})")
            : new SubsystemState("GUI actions", "degraded",
                $"a standard user's GUI commands are REFUSED ({Field("outcome :") ?? ""}: {Field("detail  :") ?? ""})");
    }

    /// <summary>
    /// How long the install waits for Sysmon to deliver before calling delivery broken. Too short
    /// proclaims a broken sensor off a late event; far too long leaves the install hanging.
    /// </summary>
    public static readonly TimeSpan SysmonDeliveryPatience = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Prove, by arriving, that Sysmon's telemetry reaches the engine: provoke one disposable
    /// Sysmon event (a process that exits immediately) and watch the engine's per-kind counter.
    /// </summary>
    /// <remarks>
    /// Reads the counter from the <i>same</i> status the subsystem rows come from, so this test
    /// and the table cannot disagree about one number. Returns <c>null</c> where the Sysmon log
    /// does not exist at all.
    /// </remarks>
    public static async Task<SubsystemState?> SysmonDeliveryAsync(
        EngineStatus before,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(before);

        // Nothing to prove where the log cannot exist.
        if (!SysmonLogExists())
            return null;

        string kind = EngineHost.KindOfType(typeof(SysmonEventPayload));
        // A kind the engine has never counted starts at 0, so any first delivery shows as an
        // increase.
        long startCount = before.EventsByKind.GetValueOrDefault(kind);
        // The start time is taken before the process launches, so the log comparison in
        // SysmonDeliveryVerdict includes an event written while cmd.exe runs.
        DateTimeOffset causedAt = DateTimeOffset.UtcNow;

        // A process that cannot even start is not allowed to abort the install; the verdict
        // below reports what did or did not arrive.
        try
        {
            using Process? provoke = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /c exit 0")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            // The wait is capped at 10 seconds, and a process that is still running after that
            // does not block the check.
            provoke?.WaitForExit(10_000);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }

        // The deadline is measured from the provoking event, not from the first poll, so a slow
        // status exchange uses up patience instead of adding to it.
        DateTimeOffset deadline = causedAt + SysmonDeliveryPatience;
        long endCount = startCount;
        while (true)
        {
            using CancellationTokenSource connect = new(TimeSpan.FromSeconds(30));
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, connect.Token);
            EngineStatus? now;
            try
            {
                now = await ReadStatusAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A slow reply is one inconclusive poll, not the end of the wait.
                now = null;
            }

            // A failed poll keeps the last known count, so a missing reply cannot look like a drop
            // or a rise.
            long seen = now?.EventsByKind.GetValueOrDefault(kind) ?? endCount;
            endCount = seen;
            // The wait stops at the first increase. That increase may come from any Sysmon event,
            // not only the provoked one, and it still counts as proof of delivery.
            if (endCount > startCount || DateTimeOffset.UtcNow >= deadline)
                break;

            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }

        return SysmonDeliveryVerdict(
            startCount,
            endCount,
            causedAt,
            SysmonProbe.NewestRecordTime(),
            DateTimeOffset.UtcNow - causedAt);
    }

    /// <summary>
    /// Turn the count movement into the row's verdict.
    /// </summary>
    public static SubsystemState SysmonDeliveryVerdict(
        long startCount,
        long endCount,
        DateTimeOffset causedAt,
        DateTimeOffset? logNewest,
        TimeSpan waited)
    {
        if (endCount > startCount)
            return new SubsystemState(
                SysmonDeliveryName,
                "live",
                $"{endCount - startCount:N0} Sysmon event(s) reached the engine within {waited.TotalSeconds:F0}s");

        // Sysmon still writing while nothing arrives means the delivery path is broken.
        if (logNewest is { } newest && newest >= causedAt)
            return new SubsystemState(
                SysmonDeliveryName,
                "failed",
                $"Sysmon wrote events after the check started and NONE reached the engine in " +
                $"{waited.TotalSeconds:F0}s, so every rule that needs Sysmon is blind");

        // With no count change and no newer log entry, this checks neither path, so the row is
        // "unknown" and not a failure.
        return new SubsystemState(
            SysmonDeliveryName,
            "unknown",
            logNewest is null
                ? "no Sysmon event reached the engine, and Sysmon's own log could not be read to say why"
                : $"no Sysmon event reached the engine, and Sysmon wrote nothing in {waited.TotalSeconds:F0}s " +
                  "either, so delivery was NOT established");
    }

    /// <summary>Whether the Sysmon operational log is present at all on this host.</summary>
    private static bool SysmonLogExists()
    {
        try
        {
            return EventLogSession.GlobalSession.GetLogNames()
                .Contains("Microsoft-Windows-Sysmon/Operational",
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            // A log that cannot be enumerated is treated like an absent log, so no delivery row is
            // added.
            return false;
        }
    }

    /// <summary>One status exchange with the engine, or <c>null</c> if it went away mid-reply.</summary>
    internal static async Task<EngineStatus?> ReadStatusAsync(CancellationToken cancellationToken)
    {
        EngineClient client = new(retryDelay: TimeSpan.FromSeconds(2));
        // The first message that carries a status ends the exchange. An engine not there yet is
        // retried every two seconds until the cancellation token ends the wait.
        await foreach (EngineMessage message in client.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (message.Status is { } status)
                return status;
        }

        return null;
    }

    /// <summary>
    /// The subsystems disclosed as advisory, each with its advice.
    /// </summary>
    private static IEnumerable<string> AdvisoryOnly(EngineStatus status)
        => status.Subsystems.Where(IsAdvisory).Select(s =>
            $"{s.Name} is '{s.State}': {s.Detail}{Environment.NewLine}    {Advice(s)}");

    private static int ReportText(EngineStatus status)
    {
        Console.WriteLine("GalvaLia self-test");
        Console.WriteLine();
        Console.WriteLine($"  uptime            {status.UptimeSeconds:F0}s");
        Console.WriteLine($"  events seen       {status.EventsSeen:N0}");
        Console.WriteLine($"  rules             {status.RuleCensus}, {status.RuleAuthors} authors");
        Console.WriteLine();

        foreach (SubsystemState subsystem in status.Subsystems)
            Console.WriteLine($"  [{Mark(subsystem)}] {subsystem.Name,-24} {subsystem.State,-12} {subsystem.Detail}");

        Console.WriteLine();
        List<string> problems = Problems(status).ToList();
        List<string> advisories = AdvisoryOnly(status).ToList();

        // Advisories are counted only when there are no problems. If any problem exists,
        // advisories are left out of the failure text.
        if (problems.Count == 0 && advisories.Count == 0)
        {
            Console.WriteLine("PASS: every subsystem is reporting healthy, or degraded for a reason we chose.");
            return 0;
        }

        if (problems.Count == 0)
        {
            // Advisory only: the product is installed and protecting the machine, but some
            // subsystems are dormant. Exit 1 so a caller can tell this apart from a clean 0
            // without mistaking it for a failure (2).
            Console.WriteLine("PASS WITH REDUCED COVERAGE");
            Console.WriteLine();
            foreach (string advisory in advisories)
            {
                Console.WriteLine("  * " + advisory);
                Console.WriteLine();
            }

            Console.WriteLine("The product is installed and protecting this machine. Some rules cannot");
            Console.WriteLine("fire until the above is resolved.");
            return 1;
        }

        Console.Error.WriteLine("=================================================================");
        Console.Error.WriteLine(" INSTALL VERIFICATION FAILED");
        Console.Error.WriteLine("=================================================================");
        Console.Error.WriteLine();
        foreach (string problem in problems)
        {
            Console.Error.WriteLine("  * " + problem);
            Console.Error.WriteLine();
        }

        Console.Error.WriteLine("The product is installed but is NOT protecting this machine as intended.");
        Console.Error.WriteLine("Do not treat this install as complete.");
        return 2;
    }

    private static int ReportJson(EngineStatus status)
    {
        List<string> problems = Problems(status).ToList();

        Console.WriteLine("{");
        // "pass" is true even when advisories exist, which matches exit code 1 being a pass with
        // reduced coverage.
        Console.WriteLine($"  \"pass\": {(problems.Count == 0 ? "true" : "false")},");
        Console.WriteLine($"  \"events_seen\": {status.EventsSeen},");
        Console.WriteLine($"  \"rule_census\": {Quote(status.RuleCensus)},");
        Console.WriteLine("  \"subsystems\": [");
        // The JSON is written by hand. Every string goes through Quote, and numbers are written
        // without quotes.
        for (int i = 0; i < status.Subsystems.Count; i++)
        {
            SubsystemState s = status.Subsystems[i];
            string comma = i == status.Subsystems.Count - 1 ? "" : ",";
            Console.WriteLine($"    {{ \"name\": {Quote(s.Name)}, \"state\": {Quote(s.State)}, " +
                              $"\"detail\": {Quote(s.Detail)} }}{comma}");
        }

        Console.WriteLine("  ],");
        Console.WriteLine("  \"problems\": [");
        for (int i = 0; i < problems.Count; i++)
        {
            string comma = i == problems.Count - 1 ? "" : ",";
            Console.WriteLine($"    {Quote(problems[i])}{comma}");
        }

        Console.WriteLine("  ]");
        Console.WriteLine("}");

        // Same distinction as ReportText: 2 is a failure, 1 is installed but with dormant
        // subsystems. AdvisoryOnly is the shared predicate, so the two reports cannot drift
        // apart on what counts as the second kind.
        if (problems.Count > 0)
            return 2;
        return AdvisoryOnly(status).Any() ? 1 : 0;
    }

    /// <summary>
    /// Whether this subsystem state is an install problem at all, or a fact the installer
    /// discloses without refusing the install. Thin forwarder, not a second implementation:
    /// <see cref="GalvaLia.Engine.Contract.SubsystemTriage"/> is the one place the rule lives.
    /// </summary>
    private static bool IsAdvisory(SubsystemState subsystem)
        => SubsystemTriage.IsAdvisory(subsystem);

    /// <summary>
    /// The subsystems the install actually depends on: everything that is neither healthy,
    /// expected degradation nor advisory, plus any watch-scope problem.
    /// </summary>
    private static IEnumerable<string> Problems(EngineStatus status)
    {
        foreach (SubsystemState subsystem in status.Subsystems)
        {
            if (IsHealthy(subsystem.State))
                continue;

            // An expected degradation is excused only in the "degraded" state. Any other non-live
            // state of the same subsystem is still a problem.
            if (ExpectedDegradation.TryGetValue(subsystem.Name, out string? reason) &&
                subsystem.State.Equals("degraded", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (IsAdvisory(subsystem))
                continue;

            // A transient state that survived the whole settle wait is said to be one.
            bool transient = TransientStates.Contains(subsystem.State, StringComparer.OrdinalIgnoreCase);
            yield return $"{subsystem.Name} is '{subsystem.State}': {subsystem.Detail}{Environment.NewLine}" +
                         (transient
                             ? $"    Still not settled after {SettleTimeout.TotalMinutes:F0} minutes, so this " +
                               $"is not a first-run backlog. {Advice(subsystem)}"
                             : $"    {Advice(subsystem)}");
        }

        // A subsystem can be perfectly healthy while watching the wrong place.
        foreach (string problem in ScopeProblems(status))
            yield return problem;
    }

    /// <summary>
    /// Whether the set of directories being watched is fit for what this product claims to do.
    /// </summary>
    /// <remarks>
    /// Reads the engine's own <c>Detail</c> string for the real-time scanner, which lists the
    /// directories it watches, and fails when no real user profile is covered. A scanner that did
    /// not report at all is said to be unverifiable, never satisfied.
    /// </remarks>
    private static IEnumerable<string> ScopeProblems(EngineStatus status)
    {
        SubsystemState? scanner = status.Subsystems.FirstOrDefault(
            s => s.Name.Equals("Real-time file scanning", StringComparison.OrdinalIgnoreCase));

        if (scanner is null)
        {
            // Undetermined, and said so rather than skipped.
            yield return "Real-time file scanning did not report at all, so its coverage cannot be verified." +
                         $"{Environment.NewLine}    This is a build problem, not a configuration one.";
            yield break;
        }

        // No claim, so nothing to reconcile.
        if (!IsHealthy(scanner.State))
            yield break;

        string? usersRoot = UsersRoot();
        if (usersRoot is null)
            yield break;

        // A Detail that will not parse counts as watching nothing, so the profile check fails
        // instead of being skipped.
        IReadOnlyList<string> watching = WatchScope.Parse(scanner.Detail) ?? Array.Empty<string>();

        // A missing Users directory counts as no profile covered and produces the problem below.
        bool anyProfileCovered = Directory.Exists(usersRoot) &&
                                 SafeProfiles(usersRoot).Any(p => WatchScope.CoveringRoot(watching, p) is not null);

        if (!anyProfileCovered)
            yield return "Real-time scanning reports live but covers no real user profile." +
                         $"{Environment.NewLine}    It is watching: {scanner.Detail}" +
                         $"{Environment.NewLine}    No directory under {usersRoot} appears in that list, so no user's files are scanned on write." +
                         $"{Environment.NewLine}    This is the LocalSystem path-resolution defect. Do not ship this build.";
    }

    /// <summary>User directories that can hold a human's files.</summary>
    /// <remarks>
    /// Everything in <c>Users</c> that is not a shared profile with no login behind it.
    /// </remarks>
    private static IEnumerable<string> SafeProfiles(string usersRoot)
    {
        string[] all;
        try
        {
            all = Directory.GetDirectories(usersRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A Users directory that cannot be listed gives no profiles, which leads ScopeProblems
            // to report that nothing is covered.
            return Array.Empty<string>();
        }

        return all.Where(d =>
        {
            string name = Path.GetFileName(d);
            // Only these three exact names are left out. Every other directory, including system
            // or service profile folders, counts as a user profile.
            return !name.Equals("Public", StringComparison.OrdinalIgnoreCase) &&
                   !name.Equals("Default", StringComparison.OrdinalIgnoreCase) &&
                   !name.Equals("All Users", StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>The <c>Users</c> directory of the Windows volume.</summary>
    private static string? UsersRoot()
    {
        // Users is taken to sit at the root of the volume that holds the Windows directory. If no
        // root can be worked out, the scope check is skipped.
        string? windowsDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        return string.IsNullOrWhiteSpace(windowsDrive) ? null : Path.Combine(windowsDrive, "Users");
    }

    private static bool IsHealthy(string state)
        => state.Equals("live", StringComparison.OrdinalIgnoreCase);

    private static string Mark(SubsystemState subsystem)
        => IsHealthy(subsystem.State) ? "OK"
            : ExpectedDegradation.ContainsKey(subsystem.Name) ? "--" : "!!";

    public static string Advice(SubsystemState subsystem)
    {
        // These Detail-text tests run before the lookup by state, so a matching detail overrides
        // the generic advice for that subsystem.
        if (subsystem?.Name == "Telemetry" &&
            subsystem.Detail.Contains("were not found anywhere in the Sysmon log's retained history",
                StringComparison.Ordinal))
        {
            return "Sysmon is running, but its configuration does not emit every event id the rules "
                + "need, so those rules cannot fire on this machine. Run 'aegis-service sysmon-verify' "
                + "to confirm which, then either apply the configuration shipped in the installer "
                + "folder (Sysmon64.exe -c sysmon-config.xml, which REPLACES the current one) or merge "
                + "the missing event types into the existing configuration.";
        }

        // An outdated signature database: the scanner runs, but recent malware may be missed.
        if (subsystem?.Name == "Real-time file scanning" &&
            subsystem.Detail.Contains("days old", StringComparison.Ordinal))
        {
            return "The scanner is running; its signature database is out of date, so recent malware "
                + "may not be recognised. Update it by running freshclam from the ClamAV directory "
                + "beside the installed binaries.";
        }

        // Files that could not be read have no verdict yet; they are retried, not lost.
        if (subsystem?.Name is "Real-time file scanning" or "YARA rules" &&
            subsystem.Detail.Contains("have NO verdict right now", StringComparison.Ordinal))
        {
            return "The scanner is working. The file(s) named above could not be read, so they have "
                + "no verdict yet; they are retried automatically and scanned as soon as they can be "
                + "read. If one stays unreadable, close the program named as holding it.";
        }

        // A null subsystem falls through to the default advice.
        return AdviceByState(subsystem?.Name ?? "", subsystem?.State ?? "");
    }

    private static string AdviceByState(string subsystem, string state)
    {
        // Only the state is lowercased. Subsystem names are matched case-sensitively.
        string normalised = state.ToLowerInvariant();

        return subsystem switch
        {
            // A queue that is catching up has missed nothing; one that dropped files has.
            "File scan queue" when normalised is "catching up" =>
                "Nothing has been missed, but the machine is producing files faster than they can be " +
                "scanned. Check for a runaway process writing files.",

            "File scan queue" =>
                "Files were dropped and will not be scanned by any later pass. Rescan the affected folders.",

            SysmonDeliveryName =>
                "Sysmon events are not reaching the engine. Restart the collector and run the "
                    + "self-test again: net stop GalvaLia.Collector, net start GalvaLia.Collector, "
                    + "aegis-service selftest. The collector log is under C:\\ProgramData\\GalvaLia\\logs.",
            "Telemetry" => "The collector is not feeding the engine. Check: sc query GalvaLia.Collector",
            "Real-time file scanning" => "clamd is not answering, or no directory is being watched. Check: sc query clamd",
            "Local reasoning model" => "The model files are missing or failed to load. Detections still work; explanations do not.",
            "Triage model" => "The triage model is missing or failed to load. Every behavioural incident "
                + "is still explained by the deep tier; only the fast first read and its routing are "
                + "off. Check models\\models.json and the \"triage\" file beside the installed binaries.",
            "Explanation queue" => "Detections will be reported without an explanation.",
            "Sigma rules" => "No rules loaded, so no behavioural detection is possible. Check the rules directory beside the installed binaries.",

            // The status row alone says neither what this means for operators nor the workaround.
            "GUI actions" =>
                "Operators cannot Dismiss, Restore, Resume, Quarantine or Scan from the GUI, so a "
                    + "quarantined file or a suspended process can be released only from an elevated "
                    + "prompt. Run 'aegis-service pipe-check' from a normal (not elevated) prompt to see why.",

            _ => "See the engine log under C:\\ProgramData\\GalvaLia\\logs."
        };
    }

    /// <summary>
    /// Carriage returns are removed and newlines become spaces, so multi-line problem text stays on
    /// one JSON line. Other control characters are not escaped.
    /// </summary>
    private static string Quote(string value)
        => "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\r", "", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal) + "\"";

    private static string? ArgumentAfter(string[] args, string name)
    {
        // The loop stops before the last argument, so a trailing "--out" with no value is ignored.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }

        return null;
    }

    /// <summary>
    /// Writes to two destinations at once: the operator's console and the captured
    /// report written with <c>--out</c>.
    /// </summary>
    private sealed class TeeWriter(TextWriter first, TextWriter second) : TextWriter
    {
        private readonly TextWriter _first = first;
        private readonly TextWriter _second = second;

        /// <summary>
        /// Only the single character, string and WriteLine(string) overloads are overridden. Other
        /// writes reach these through TextWriter's base methods.
        /// </summary>
        public override Encoding Encoding => _first.Encoding;

        public override void Write(char value) { _first.Write(value); _second.Write(value); }
        public override void Write(string? value) { _first.Write(value); _second.Write(value); }
        public override void WriteLine(string? value) { _first.WriteLine(value); _second.WriteLine(value); }
    }
}
