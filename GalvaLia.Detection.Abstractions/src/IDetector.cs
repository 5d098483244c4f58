using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaLia.Common.Events;

namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// Contract every detector implements.
/// </summary>
public interface IDetector
{
    /// <summary>
    /// Identifies the detector in results and reports.
    /// </summary>
    string Name { get; }
    /// <summary>False when the backend (e.g. a YARA engine/rule set) failed to load.</summary>
    bool IsAvailable { get; }
}

/// <summary>Evaluates a single file on disk — the async scanner tier.</summary>
public interface IFileDetector : IDetector
{
    /// <summary>
    /// May return an empty list when the file yields no detection.
    /// </summary>
    Task<IReadOnlyList<DetectionResult>> ScanAsync(string path, CancellationToken cancellationToken);
}

/// <summary>
/// Inspects events directly and synchronously, as they are handed to it, without going through the file
/// scanner queue.
/// </summary>
public interface IEventDetector : IDetector
{
    /// <summary>
    /// Runs synchronously on the caller's thread, so slow work here delays event handling.
    /// </summary>
    IReadOnlyList<DetectionResult> Inspect(EventEnvelope envelope);
}
