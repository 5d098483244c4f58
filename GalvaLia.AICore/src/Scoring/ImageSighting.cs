namespace GalvaLia.AICore.Scoring;

/// <summary>
/// The identity of a loaded image (DLL/EXE): its name, path and original
/// file name.
/// </summary>
public readonly record struct ImageSighting(string Name, string Path, string OriginalFileName);
