/*
 * Feeds two copies of the Telemetry chain through the detection reasoning pipeline. Only one event
 * in the first copy carries a High Sigma hit, and the test checks that only that window becomes a
 * reasoning candidate. The candidate's prompt then goes into a triage card, whose facts are read
 * back out of the prompt text.
 */
using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.Llm;
using GalvaLia.Detection.Reasoning;
using GalvaLia.Reasoning.Schema;
using Xunit;

namespace GalvaLia.Tests.Reasoning;

public class CandidateTests
{
    /// <summary>
    /// Shared with LlamaTests: a Sigma-style detection with fixed ids, technique T1059.001 and no
    /// matched fields, differing only in severity.
    /// </summary>
    internal static DetectionResult Rule(DetectionSeverity severity) => new(
        "sigma", "r1", "Encoded PowerShell", "test", severity, "", ["T1059.001"],
        new Dictionary<string, string>(), []);

    [Fact]
    public void WindowWithADetectionBecomesACandidateWhosePromptFeedsTheTriageCard()
    {
        using var pipeline = new DetectionReasoningPipeline(Telemetry.Provenance);
        var candidates = new List<ReasoningCandidate>();
        pipeline.CandidateReady += candidates.Add;

        foreach (var e in Telemetry.Chain())
            pipeline.Observe(e, e.Sequence == 3 ? [Rule(DetectionSeverity.High)] : []);
        foreach (var e in Telemetry.Chain(offset: 1000))
            pipeline.Observe(e with { Sequence = e.Sequence + 10, Timestamp = e.Timestamp.AddSeconds(1) }, []);
        // Flush closes the windows still open, so both count towards WindowsCompleted.
        pipeline.Flush();

        var c = Assert.Single(candidates);
        Assert.Equal(2, pipeline.WindowsCompleted);
        Assert.True(pipeline.IsConserved);
        Assert.Equal(new[] { 3L }, c.MatchedSequences);
        Assert.Contains("process start powershell.exe (pid 300, ppid 200)", c.Prompt);
        // The three starts carry no image path: counted as missing enrichment.
        Assert.Equal(new MissingEvidence(MissingEvidenceReason.CollectionFault, 3), Assert.Single(c.Window.Completeness!.Missing));

        var card = TriageCard.Build(new TriageCardInput(c.Prompt, c.Detections, DetectionSeverity.High));
        Assert.Contains("Process chain: explorer.exe started; explorer.exe started cmd.exe; cmd.exe started powershell.exe.", card.Facts);
        Assert.Contains("1 outbound network connection(s).", card.Facts);
    }
}
