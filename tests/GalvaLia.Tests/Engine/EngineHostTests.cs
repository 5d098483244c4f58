/*
 * Drives EngineHost end to end through its options and public calls. Each test builds an engine
 * over its own temp directory holding two Sigma rules, then feeds it process events or files and
 * checks the detection journal, the IPC and command pipes, replay, folder scans, the file watcher,
 * the reasoning path and process containment. Observed events reach the journal only after
 * FlushOpenWindows, so tests observe, flush, then read Journal.Snapshot. Pipe names carry a fresh
 * GUID so servers and clients from different tests never meet, and Dispose removes the directory
 * afterwards.
 */
using System.Text.Json;
using GalvaLia.Common.Events;
using GalvaLia.Detection.Sigma;
using GalvaLia.Engine;
using GalvaLia.Engine.Contract;
using GalvaLia.Engine.Ipc;
using Xunit;

namespace GalvaLia.Tests.Engine;

/// <summary>The engine as the service joins it: options with a content root of rules, telemetry given.</summary>
public sealed class EngineHostTests : IDisposable
{
    /// <summary>
    /// Interpolated into the whoami rule's YAML title and compared with each hit's RuleName, so the
    /// rule file and the assertions always agree.
    /// </summary>
    const string RuleTitle = "Whoami Lists Every Privilege";
    /// <summary>
    /// One upper bound for flushes, command replies and client cancellation, so a hung step fails
    /// within 30 seconds instead of stalling the run.
    /// </summary>
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(30);

    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own root for content
    /// and state.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("galvalia-engine").FullName;
    /// <summary>
    /// A new name per instance keeps IPC and command servers apart across tests; the not-running
    /// test depends on nothing serving this fresh name.
    /// </summary>
    readonly string _pipe = "GalvaLia.Test." + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Each argument switches one feature on: a non-null reasoner factory also turns reasoning on,
    /// a non-null watch folder turns the file watcher on for that single folder, and respond
    /// enables response actions such as quarantine and pause.
    /// </summary>
    EngineHost NewEngine(bool yara = false, string? watch = null, Func<GalvaLia.Detection.Llm.ILlmReasoner>? reasoner = null,
        bool respond = false)
    {
        // CreateDirectory makes the intermediate content folder too, and returns the existing
        // folder without error if it is already there.
        var rules = Directory.CreateDirectory(Path.Combine(_dir, "content", "rules")).FullName;
        // With $$ only doubled braces interpolate, so the single braces of the logsource flow
        // mapping stay literal YAML. The rule needs both an image ending in \whoami.exe and a
        // command line containing /all, which WhoamiAll supplies.
        File.WriteAllText(Path.Combine(rules, "whoami.yml"), $$"""
            title: {{RuleTitle}}
            id: 0b7e3c51-2f7a-4d0e-9a51-6c3f2e8d1a40
            status: test
            author: GalvaLia tests
            tags: [attack.discovery, attack.t1033]
            logsource: {category: process_creation, product: windows}
            detection:
                selection:
                    Image|endswith: '\whoami.exe'
                    CommandLine|contains: '/all'
                condition: selection
            level: high
            """);
        // This rule matches on the command-line marker alone, whatever the image, so the
        // quarantine and pause tests can raise a detection on any process or file by putting the
        // marker in the event.
        File.WriteAllText(Path.Combine(rules, "hold.yml"), """
            title: Test Process To Hold
            id: 6d1f0a27-8c3e-4b95-a2d7-1e9c5b3f7a08
            status: test
            author: GalvaLia tests
            logsource: {category: process_creation, product: windows}
            detection:
                selection:
                    CommandLine|contains: 'galvalia-test-hold'
                condition: selection
            level: medium
            """);
        // Every state file and folder lives under _dir/state, so the journal, windows, audit,
        // suspension register and quarantine start empty in each test.
        return new EngineHost(new EngineOptions
        {
            ContentRoot = Path.Combine(_dir, "content"),
            Telemetry = TelemetryProfile.KernelOnly,
            JournalPath = Path.Combine(_dir, "state", "detections.jsonl"),
            EnableReasoning = reasoner is not null,
            ReasonerFactory = reasoner,
            WindowStorePath = Path.Combine(_dir, "state", "windows"),
            EnableResponse = respond,
            AuditPath = Path.Combine(_dir, "state", "actions.jsonl"),
            SuspensionRegisterPath = Path.Combine(_dir, "state", "suspended.jsonl"),
            QuarantineRoot = Path.Combine(_dir, "state", "quarantine"),
            EnableFileWatcher = watch is not null,
            ExtraWatchedDirectories = watch is null ? [] : [watch],
            EnableYara = yara,
            YaraRuleFile = Path.Combine(GalvaLia.Tests.Detection.ContentRoot.Path, "yara-rules", "aegis-yara-core.yar"),
        });
    }

    /// <summary>
    /// A kernel process-start event that matches the whoami rule. The process id is 5150 plus the
    /// sequence, so sequence 7 gives pid 5157; the full image path is what later shows up as the
    /// record's SubjectPath.
    /// </summary>
    static EventEnvelope WhoamiAll(long sequence) =>
        new(sequence, DateTimeOffset.UtcNow, EventSourceKind.EtwKernelProcess, EventCategory.Process, EventSeverity.Info, "host",
            new ProcessEventPayload(5150 + (int)sequence, 4, "start", "whoami.exe", "whoami.exe /all", @"HOST\user", 1,
                @"C:\Windows\System32\whoami.exe", ImagePathSource.Kernel));

    [Fact]
    public async Task MatchingEventBecomesARecordAndReachesAClient()
    {
        using var engine = NewEngine();
        await engine.StartAsync(CancellationToken.None);
        await using var ipc = new EngineIpcServer(engine, pipeName: _pipe, heartbeat: TimeSpan.Zero);
        ipc.Start();
        using var stop = new CancellationTokenSource(Bound);
        await using var messages = new EngineClient(_pipe, TimeSpan.FromMilliseconds(200)).ReadAsync(stop.Token).GetAsyncEnumerator();

        // The first message after connecting is a snapshot, and it is empty because nothing has
        // been observed yet.
        Assert.True(await messages.MoveNextAsync());
        Assert.Equal(EngineMessageKind.Snapshot, messages.Current.Kind);
        Assert.Empty(messages.Current.Detections);

        engine.Observe(WhoamiAll(1));
        // Observe alone does not write a record; the flush closes the open window, and only then
        // is the detection in the journal.
        Assert.Equal(1, engine.FlushOpenWindows(Bound));

        var record = Assert.Single(engine.Journal.Snapshot());
        Assert.Equal(RuleTitle, Assert.Single(record.Hits).RuleName);
        Assert.Equal("high", record.Severity);
        Assert.Equal(@"C:\Windows\System32\whoami.exe", record.SubjectPath);
        // No reasoner was configured, so the record never waits for an explanation.
        Assert.Equal(ExplanationState.Unavailable, record.State);

        DetectionRecord? pushed = null;
        // Reads on past any non-detection messages and earlier pushes of the record until one
        // arrives in its Unavailable state. If the stream ends first, pushed stays null and the
        // test fails on the next line.
        while (pushed?.State != ExplanationState.Unavailable && await messages.MoveNextAsync())
            if (messages.Current.Kind == EngineMessageKind.Detection) pushed = messages.Current.Detection;
        Assert.Equal(record.Id, pushed!.Id);
        Assert.Contains(pushed.Actions, a => a.Kind == IncidentActionKind.Dismiss);
    }

    [Fact]
    public async Task CommandsAreAnsweredOnTheCommandPipe()
    {
        using var engine = NewEngine();
        await engine.StartAsync(CancellationToken.None);
        engine.Observe(WhoamiAll(1));
        engine.FlushOpenWindows(Bound);
        var id = Assert.Single(engine.Journal.Snapshot()).Id;
        await using var server = new EngineCommandServer(engine, pipeName: _pipe);
        server.Start();
        var client = new EngineCommandClient(_pipe);

        // Ping checks that the command server answers before any state-changing command is sent.
        var pong = await client.SendAsync(new EngineCommand { Kind = EngineCommandKind.Ping }, Bound);
        Assert.Equal("pong", pong.Outcome);

        var dismissed = await client.SendAsync(new EngineCommand { Kind = EngineCommandKind.Dismiss, DetectionId = id }, Bound);
        Assert.True(dismissed.Ok, dismissed.Detail);
        Assert.Equal("dismissed", dismissed.Outcome);
        // Dismissing changes the existing record in place; it neither removes it nor adds a second
        // one.
        Assert.True(Assert.Single(engine.Journal.Snapshot()).Dismissed);

        // An id the journal does not hold is answered with an outcome rather than an exception.
        var unknown = await client.SendAsync(new EngineCommand { Kind = EngineCommandKind.Dismiss, DetectionId = "no-such-id" }, Bound);
        Assert.Equal("not_found", unknown.Outcome);
    }

    [Fact]
    public async Task AFileQuarantinedAndRestoredOnTheCommandPipeIsBackAndReleased()
    {
        var tool = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "tools")).FullName, "tool.exe");
        File.WriteAllText(tool, "galvalia test tool");
        using var engine = NewEngine(respond: true);
        await engine.StartAsync(CancellationToken.None);
        // The command line carries the hold marker, so the hold rule fires and the record's
        // subject is the tool file written above.
        engine.Observe(new EventEnvelope(1, DateTimeOffset.UtcNow, EventSourceKind.EtwKernelProcess, EventCategory.Process,
            EventSeverity.Info, "host", new ProcessEventPayload(5153, 4, "start", "tool.exe", "tool.exe galvalia-test-hold",
                @"HOST\user", 1, tool, ImagePathSource.Kernel)));
        engine.FlushOpenWindows(Bound);
        var id = Assert.Single(engine.Journal.Snapshot()).Id;
        await using var server = new EngineCommandServer(engine, pipeName: _pipe);
        server.Start();
        var client = new EngineCommandClient(_pipe);

        var taken = await client.SendAsync(new EngineCommand { Kind = EngineCommandKind.Quarantine, DetectionId = id }, Bound);
        Assert.True(taken.Ok, taken.Detail);
        // Quarantine moves the file away from where it was, and the journal record receives the
        // quarantine id that Restore takes.
        Assert.False(File.Exists(tool));
        var quarantineId = Assert.Single(engine.Journal.Snapshot()).QuarantineId;

        var restored = await client.SendAsync(new EngineCommand { Kind = EngineCommandKind.Restore, QuarantineId = quarantineId }, Bound);
        Assert.True(restored.Ok, restored.Detail);
        Assert.Equal("restored", restored.Outcome);
        Assert.Equal("galvalia test tool", File.ReadAllText(tool));
        Assert.True(Assert.Single(engine.Journal.Snapshot()).QuarantineReleased);
        // Opens a separate store over the same quarantine root, so these checks read what is on
        // disk: the payload is gone and the entry is marked released.
        var store = new GalvaLia.Response.QuarantineStore(Path.Combine(_dir, "state", "quarantine"));
        Assert.False(File.Exists(store.PayloadPath(quarantineId)));
        Assert.True(store.Get(quarantineId)!.Released);
    }

    [Fact]
    public async Task AnEngineNobodyServesIsReportedNotRunning()
    {
        // Nothing serves this pipe, so within the 2-second bound the client reports not_running
        // with Ok false rather than throwing.
        var result = await new EngineCommandClient(_pipe).SendAsync(new EngineCommand { Kind = EngineCommandKind.Ping },
            TimeSpan.FromSeconds(2));
        Assert.False(result.Ok);
        Assert.Equal("not_running", result.Outcome);
    }

    [Fact]
    public async Task AReplayedCaptureGivesTheSameDetection()
    {
        var capture = Path.Combine(_dir, "capture.jsonl");
        // One envelope in canonical JSON followed by a line that does not parse; RunAsync
        // finishing with exactly one record shows the bad line is passed over.
        File.WriteAllLines(capture, [JsonSerializer.Serialize(WhoamiAll(7), SignedEvent.CanonicalJsonOptions), "not an event"]);
        using var engine = NewEngine();
        await engine.StartAsync(CancellationToken.None);

        using var stop = new CancellationTokenSource(Bound);
        // With loop set to false, RunAsync returns once the file has been read.
        await new ReplayTelemetry(engine, capture, TimeSpan.Zero, loop: false).RunAsync(stop.Token);
        engine.FlushOpenWindows(Bound);

        var record = Assert.Single(engine.Journal.Snapshot());
        Assert.Equal(RuleTitle, Assert.Single(record.Hits).RuleName);
        Assert.Equal(@"C:\Windows\System32\whoami.exe", record.SubjectPath);
        // The telemetry subsystem's status detail reports that the engine is fed from a replay.
        Assert.Contains("REPLAY", engine.Status().Subsystems.Single(s => s.Name == SubsystemNames.Telemetry).Detail);
    }

    [Fact]
    public async Task AFolderScanFindsAFileAndListsItsDetection()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "scan", "sub")).FullName;
        var tool = Path.Combine(folder, "tool.bin");
        // tool.bin sits in scan/sub and carries an ASCII string the YARA rule file looks for;
        // readme.txt lands in scan itself via "..", so a recursive scan of scan sees two files.
        File.WriteAllBytes(tool, [0x4D, 0x5A, 0, 1, .. System.Text.Encoding.ASCII.GetBytes("Sekurlsa::LogonPasswords"), 0]);
        File.WriteAllText(Path.Combine(folder, "..", "readme.txt"), "nothing here");
        using var engine = NewEngine(yara: true);
        await engine.StartAsync(CancellationToken.None);
        // YARA loads in the background; this polls every 100 ms, up to 300 times or about 30 s,
        // until engine.Yara is set.
        for (var waited = 0; engine.Yara is null && waited < 300; waited++) await Task.Delay(100);

        var result = await engine.ExecuteAsync(new EngineCommand { Kind = EngineCommandKind.Scan, Path = Path.Combine(_dir, "scan") },
            "tests", CancellationToken.None);

        Assert.Equal("found", result.Outcome);
        // Two files scanned, tool.bin and readme.txt, with a single detection, from YARA, on
        // tool.bin.
        Assert.Equal((2, 1), (result.Scanned, result.Detections));
        var finding = Assert.Single(result.Findings);
        Assert.Equal((tool, "HKTL_Mimikatz_Strings", "yara"), (finding.Path, finding.Signature, finding.Detector));
        var record = Assert.Single(engine.Journal.Snapshot());
        Assert.Equal(tool, record.SubjectPath);
        // After the scan ends the state is idle, and Last keeps the outcome of the finished scan.
        Assert.Equal("idle", engine.ScanSnapshot().State);
        Assert.Equal("found", engine.ScanSnapshot().Last!.Outcome);
    }

    [Fact]
    public async Task AFileFoundCleanWhileTheRulesChangedIsScannedAgainUnderTheNewRules()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "rescan")).FullName;
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "nothing here");
        var cache = new ScanVerdictCache();
        var clean = new GalvaLia.Detection.Yara.YaraFileVerdict(GalvaLia.Detection.Yara.YaraFileOutcome.Clean, []);

        // The first pass runs under the stamp "old rules", but its YARA callback calls
        // cache.Begin("new rules") while the file is being checked. That clean verdict therefore
        // belongs to rules that have since changed.
        await FolderScanner.RunAsync(folder, false, new FolderScanSetup
        {
            Cache = cache, CacheStamp = "old rules", Yara = _ => { cache.Begin("new rules"); return clean; },
        }, CancellationToken.None);
        var again = await FolderScanner.RunAsync(folder, false, new FolderScanSetup
        {
            Cache = cache, CacheStamp = "new rules", Yara = _ => clean,
        }, CancellationToken.None);

        // The second pass, under "new rules", finds nothing usable in the cache and counts the one
        // file under NotCachedFull.
        Assert.Equal((0, 1), (again.Cached, again.NotCachedFull));
    }

    [Fact]
    public async Task AFileWrittenToAWatchedFolderIsDetectedByClamAv()
    {
        var watched = Directory.CreateDirectory(Path.Combine(_dir, "watched")).FullName;
        using var engine = NewEngine(watch: watched);
        await engine.StartAsync(CancellationToken.None);
        SubsystemState RealTime() => engine.Status().Subsystems.Single(s => s.Name == SubsystemNames.RealTimeScanning);
        // Waits up to about 30 s for real-time scanning to go live, so the watcher is running
        // before the file is written.
        for (var waited = 0; RealTime().State != "live" && waited < 300; waited++) await Task.Delay(100);
        Assert.Equal("live", RealTime().State);

        var dropped = Path.Combine(watched, "dropper.bin");
        File.WriteAllText(dropped, "header " + GalvaLia.Tests.Detection.ClamAvTests.Marker + " trailer");
        // Detection from the watcher is asynchronous, so this polls the journal count for up to
        // about 30 s.
        for (var waited = 0; engine.Journal.Count == 0 && waited < 300; waited++) await Task.Delay(100);

        var record = Assert.Single(engine.Journal.Snapshot());
        Assert.Equal(dropped, record.SubjectPath);
        Assert.Equal("clamav", Assert.Single(record.Hits).Detector);
    }

    /// <summary>A model stand-in that reads every window the same way.</summary>
    sealed class FixedReasoner : GalvaLia.Detection.Llm.ILlmReasoner
    {
        /// <summary>
        /// Reports itself available with a zero token budget and zero expected prompt tokens for
        /// any window.
        /// </summary>
        public bool IsAvailable => true;
        public int PromptTokenBudget => 0;
        public int ExpectedPromptTokens(GalvaLia.Reasoning.Schema.ReasoningWindow window) => 0;
        /// <summary>
        /// Every call returns the same parsed verdict, with no parse failure: malicious, T1033,
        /// confidence 0.9 and the storyline the test later compares.
        /// </summary>
        public Task<GalvaLia.Detection.Llm.Explanation> ExplainAsync(GalvaLia.Reasoning.Schema.ReasoningWindow window,
            IReadOnlySet<long> matchedSequences, CancellationToken cancellationToken) =>
            Task.FromResult(new GalvaLia.Detection.Llm.Explanation(
                new GalvaLia.Detection.Llm.VerdictParseResult(
                    new GalvaLia.Detection.Llm.ReasoningVerdict("malicious", "T1033", 0.9, "whoami listed every privilege.", true),
                    GalvaLia.Detection.Llm.VerdictParseFailure.None, ""),
                "{}", TimeSpan.FromSeconds(1), 120, 1, 1, 1, 1));
    }

    [Fact]
    public async Task TheModelsExplanationReachesTheRecord()
    {
        using var engine = NewEngine(reasoner: () => new FixedReasoner());
        await engine.StartAsync(CancellationToken.None);
        engine.Observe(WhoamiAll(1));
        engine.FlushOpenWindows(Bound);
        // The record stays Pending while the explanation runs; this polls up to about 30 s, and
        // Assert.Single in the condition also fails if a second record appears.
        for (var waited = 0; Assert.Single(engine.Journal.Snapshot()).State == ExplanationState.Pending && waited < 300; waited++)
            await Task.Delay(100);

        var record = Assert.Single(engine.Journal.Snapshot());
        Assert.Equal(ExplanationState.Explained, record.State);
        Assert.Equal(("malicious", "T1033", 0.9), (record.ModelVerdict, record.ModelTechnique, record.ModelConfidence));
        Assert.Equal("whoami listed every privilege.", record.Storyline);
    }

    [Fact]
    public async Task StopOnAPausedProcessLetsItRunToAnswerAndPausesItAgain()
    {
        using var engine = NewEngine(respond: true);
        await engine.StartAsync(CancellationToken.None);
        // A console with nothing to run waits on its input: one process, no children.
        var image = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        // /k leaves cmd.exe waiting on its redirected input, so the process stays alive and idle.
        // The event below uses the real pid, with the test process as parent, and carries the hold
        // marker in its own command line, which is what the rule reads.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(image,
            "/k rem galvalia-test-hold") { UseShellExecute = false, RedirectStandardInput = true })!;
        try
        {
            engine.Observe(new EventEnvelope(1, DateTimeOffset.UtcNow, EventSourceKind.EtwKernelProcess, EventCategory.Process,
                EventSeverity.Info, "host", new ProcessEventPayload(process.Id, Environment.ProcessId, "start", "cmd.exe",
                    "cmd.exe /c rem galvalia-test-hold", @"HOST\user", 1, image, ImagePathSource.Kernel)));
            engine.FlushOpenWindows(Bound);
            var id = Assert.Single(engine.Journal.Snapshot()).Id;

            // Pause suspends the live process and records the suspension against the detection.
            var paused = await engine.ExecuteAsync(new EngineCommand { Kind = EngineCommandKind.Pause, DetectionId = id }, "tests", CancellationToken.None);
            Assert.Equal("paused", paused.Outcome);
            var stop = await engine.ExecuteAsync(new EngineCommand { Kind = EngineCommandKind.Stop, DetectionId = id }, "tests", CancellationToken.None);

            // A console program has no window to ask: it is let run for the question, and held again after.
            Assert.Equal("no_window", stop.Outcome);
            // After the question the process is held again, so the suspension stays open and is
            // not marked released.
            Assert.Contains("paused again", stop.Detail);
            var record = Assert.Single(engine.Journal.Snapshot());
            Assert.False(record.SuspensionReleased);
        }
        finally
        {
            // Runs even when an assertion fails, so the suspended console does not outlive the
            // test.
            process.Kill();
        }
    }

    public void Dispose()
    {
        // Only IOException is swallowed, for example a file still in use; any other exception from
        // the delete still propagates.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}
