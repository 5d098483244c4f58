namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// The alert's subject as detected: the process id and image path, as typed
/// values rather than the strings in DetectionResult.MatchedFields.
/// </summary>
public readonly record struct DetectionSubject(int ProcessId, string ImagePath);
