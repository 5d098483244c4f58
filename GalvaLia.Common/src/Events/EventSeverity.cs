/*
 * Ranks severity: Info is 0, Notice 1, Warning 2, Critical 3.
 */
namespace GalvaLia.Common.Events;

public enum EventSeverity
{
    Info = 0,
    Notice,
    Warning,
    Critical,
}
