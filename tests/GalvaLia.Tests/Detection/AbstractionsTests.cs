/*
 * Covers the detection helpers. IncidentScorer escalates severity when independent rules agree,
 * and UnknownFiles backs off retries for files that could not be judged. RetryingOpen reports
 * whether a file was absent or opened, and FileIdentity detects when a file changes.
 */
using GalvaLia.Detection.Abstractions;
using Xunit;

namespace GalvaLia.Tests.Detection;

public class AbstractionsTests
{
    /// <summary>
    /// The rule name serves as both rule id and title, so different names mean different rules. The
    /// last argument marks a hit as degraded.
    /// </summary>
    static DetectionResult Hit(string rule, DetectionSeverity severity, bool degraded = false) =>
        new("sigma", rule, rule, "tester", severity, "", [], new Dictionary<string, string>(), [], degraded);

    [Fact]
    public void IndependentAgreeingRulesEscalateOneStepAndDegradedOnesHalfCount()
    {
        // Two Medium hits from different rules raise the severity one step, to High.
        var two = IncidentScorer.Score([Hit("a", DetectionSeverity.Medium), Hit("b", DetectionSeverity.Medium)]);
        Assert.True(two.WasEscalated);
        Assert.Equal(DetectionSeverity.High, two.Severity);

        var halfDegraded = IncidentScorer.Score([Hit("a", DetectionSeverity.Medium), Hit("b", DetectionSeverity.Medium, degraded: true)]);
        Assert.False(halfDegraded.WasEscalated);
        // A degraded hit counts half, so corroboration is 1 + 0.5 = 1.5, which is not enough to
        // escalate on its own.
        Assert.Equal(1.5, halfDegraded.Corroboration);
        // With the extra 0.9 argument, the same 1.5 corroboration does escalate to High.
        var lifted = IncidentScorer.Score([Hit("a", DetectionSeverity.Medium), Hit("b", DetectionSeverity.Medium, degraded: true)], 0.9);
        Assert.Equal(DetectionSeverity.High, lifted.Severity);
        // Two hits from the same rule are not independent, so they do not escalate even with 0.9.
        var oneRuleTwice = IncidentScorer.Score([Hit("a", DetectionSeverity.Medium), Hit("a", DetectionSeverity.Medium, degraded: true)], 0.9);
        Assert.False(oneRuleTwice.WasEscalated);

        var critical = IncidentScorer.Score([Hit("a", DetectionSeverity.Critical), Hit("b", DetectionSeverity.Critical)]);
        // Critical is already the top and cannot rise further. An empty list of hits scores as
        // Informational.
        Assert.Equal(DetectionSeverity.Critical, critical.Severity);
        Assert.Equal(DetectionSeverity.Informational, IncidentScorer.Score([]).Severity);
    }

    [Fact]
    public void UnknownFileRetryBacksOffAndAVerdictClearsIt()
    {
        var unknown = new UnknownFiles();
        var at = DateTimeOffset.UtcNow;
        unknown.Unknown(@"C:\x.exe", "locked", at);
        // The first retry falls due one minute after the failure, so 59 seconds is too early.
        Assert.Empty(unknown.DueForRetry(at.AddSeconds(59)));
        Assert.Single(unknown.DueForRetry(at.AddMinutes(1)));
        // Paths match case-insensitively, so these calls update the single entry. Each repeated
        // failure lengthens the wait: after three failures, nothing is due at 3 minutes and the
        // entry is due at 4.
        unknown.Unknown(@"c:\X.EXE", "locked", at);
        unknown.Unknown(@"C:\x.exe", "locked", at);
        Assert.Equal(1, unknown.Count);
        Assert.Empty(unknown.DueForRetry(at.AddMinutes(3)));
        Assert.Single(unknown.DueForRetry(at.AddMinutes(4)));

        // A Known verdict through the VerdictsOnly view removes the entry, again ignoring the
        // path's case.
        UnknownFiles.VerdictsOnly(unknown).Known(@"C:\X.exe");
        Assert.Equal(0, unknown.Count);
    }

    [Fact]
    public void RetryingOpenTellsAbsentFromOpened()
    {
        var dir = Directory.CreateTempSubdirectory("galvalia-open").FullName;
        var path = Path.Combine(dir, "a.bin");
        // With a zero wait, a missing file returns no stream, the Absent outcome and an error
        // text.
        var (none, absent, error) = RetryingOpen.Open(path, TimeSpan.Zero);
        Assert.Null(none);
        Assert.Equal(OpenOutcome.Absent, absent);
        Assert.NotNull(error);
        File.WriteAllText(path, "x");
        // The file is held open for writing with ReadWrite sharing, to show Open still succeeds
        // while another handle writes.
        using var writer = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        var (stream, opened, _) = RetryingOpen.Open(path, TimeSpan.Zero);
        using (stream)
            Assert.Equal(OpenOutcome.Opened, opened);
    }

    [Fact]
    public void FileIdentityChangesWhenTheFileChanges()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("galvalia-id").FullName, "f.txt");
        // A file that does not exist has no identity.
        Assert.Null(FileIdentity.TryRead(path));
        File.WriteAllText(path, "one");
        var first = FileIdentity.TryRead(path);
        Assert.Equal(first, FileIdentity.TryRead(path));
        File.WriteAllText(path, "one more");
        // Rewriting the file with new content changes its identity.
        Assert.NotEqual(first, FileIdentity.TryRead(path));
        var copy = path + ".copy";
        File.Copy(path, copy);
        // The copy has the same content and write time but still gets a different identity.
        // Identity is therefore more than size and timestamp.
        File.SetLastWriteTimeUtc(copy, File.GetLastWriteTimeUtc(path));
        Assert.NotEqual(FileIdentity.TryRead(path), FileIdentity.TryRead(copy));
    }
}
