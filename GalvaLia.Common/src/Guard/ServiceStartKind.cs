namespace GalvaLia.Common.Guard;

/// <summary>
/// Windows service start-mode classification.
/// </summary>
public enum ServiceStartKind
{
    /// <summary>
    /// Values are explicit, so renumbering or reordering members changes what stored or exchanged
    /// numbers mean.
    /// </summary>
    Unknown = 0,
    Boot = 1,
    System = 2,
    Automatic = 3,
    Manual = 4,
    Disabled = 5,
}
