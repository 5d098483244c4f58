using System.Text.Json.Serialization;

namespace GalvaLia.Common.Events;

/// <summary>
/// Zero is Unknown, so an unset category never reads as a real one.
/// </summary>
public enum EventCategory
{
    Unknown = 0,
    Process,
    File,
    Registry,
    Network,
    Image,
    PowerShell,
    Sysmon, // Event ID 1-30 normalized payload; distinct from PowerShell/Image
    Service,
    Pipe,
    Wmi,
    Driver,
    Persistence,
    AppDefense,
    FileEvasion,
}
