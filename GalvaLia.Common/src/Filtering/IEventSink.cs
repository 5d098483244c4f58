using GalvaLia.Common.Events;

namespace GalvaLia.Common.Filtering;

/// <summary>
/// Downstream of every producer (the kernel ETW loops, the Sysmon subscription,
/// the WFP flow sink). Submit is split out from <see cref="EventFilter"/>'s
/// policy-snapshot generics so the filter stays unit-testable without real ETW, and so all
/// producers share one thin interface.
/// </summary>
public interface IEventSink
{
    /// <summary>Returns false only if <paramref name="envelope"/> is rejected by archive back-pressure.</summary>
    bool Submit(EventEnvelope envelope);
}
