/*
 * Checks OnnxScoringPipeline against a tiny model folder. One completed window of the shared
 * telemetry chain should be scored by both models, and its behaviour score should carry over to
 * later events.
 */
using GalvaLia.AICore.Scoring;
using GalvaLia.Common.Events;
using GalvaLia.Reasoning.Schema;
using GalvaLia.Tests.Reasoning;
using Xunit;

namespace GalvaLia.Tests.AICore;

[Collection(NativeModelsCollection.Name)]
public class ScoringTests
{
    [Fact]
    public async Task CompletedWindowIsScoredByBothOnnxModels()
    {
        using var models = new TinyModelFolder();
        using var pipeline = new OnnxScoringPipeline(models.Path, Telemetry.Provenance);
        var scored = new List<OnnxScores>();
        pipeline.WindowScored += (_, s) => scored.Add(s);

        foreach (var e in Telemetry.Chain())
            await pipeline.ScoreAsync(new SignedEvent(e, [], []), TestContext.Current.CancellationToken);
        // Flush closes the open window, so WindowScored fires for it.
        pipeline.Flush();

        var s = Assert.Single(scored);
        Assert.True(s.NoveltyScored);
        Assert.InRange(s.Behaviour, 0.0, 1.0);
        Assert.NotEqual(0.0, s.Behaviour);
        // Novelty is derived from the raw anomaly score. A raw score of 0.1 gives 0.5 − 0.2 = 0.3,
        // and any raw score of 0.25 or more clamps to 0.
        Assert.Equal(Math.Clamp(0.5 - s.RawAnomalyScore * 2.0, 0.0, 1.0), s.Novelty, 6);
        var next = await pipeline.ScoreAsync(new SignedEvent(Telemetry.Chain()[0], [], []), TestContext.Current.CancellationToken);
        // The first event after the window carries that window's behaviour score.
        Assert.Equal(s.Behaviour, next.BehaviourScore);
    }
}
