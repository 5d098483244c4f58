using GalvaLia.Common.Events;

namespace GalvaLia.AICore.Scoring;

/// <summary>Scores the Collector's events.</summary>
public interface IScoringPipeline
{
    /// <summary>Events that are not scored at all.</summary>
    bool ShouldBypass(SignedEvent signedEvent);

    ValueTask<ScoreResult> ScoreAsync(SignedEvent signedEvent, CancellationToken cancellationToken);
}

/// <summary>The grade of a scored event.</summary>
public enum Verdict
{
    Benign,
    Suspicious,
    Novel,
}

/// <summary>One event's scores: the four detector slots, the verdict and the behaviour score.</summary>
public sealed record ScoreResult(
    double IsolationForestScore,
    double AutoencoderError,
    double LstmAnomaly,
    double GnnScore,
    Verdict Verdict,
    double BehaviourScore);

/// <summary>How often an image has been seen on a host.</summary>
public interface IImageFrequencyTable
{
    /// <summary>Counts one sighting and rates its rarity in (0, 1]: 1.0 is first contact.</summary>
    float ObserveAndRate(string host, ImageSighting image);
}
