namespace GalvaLia.Detection.Abstractions;

/// <summary>Implemented by components that record the files they could not produce a verdict on.</summary>
public interface ITracksUnknownFiles
{
    /// <summary>
    /// May be a VerdictsOnly view that records no unknowns of its own.
    /// </summary>
    UnknownFiles Unknown { get; }
}
