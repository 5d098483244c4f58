namespace GalvaLia.Common.Events;

/// <summary>
/// Single canonical conversion for every producer timestamp. ETW's PROPERTY_DATETIME
/// path can hand callers a DateTimeOffset with a whole-quarter-hour offset, while Sysmon
/// rendered through EvtRenderEventXml emits UTC ("...Z").
/// </summary>
public static class TimestampNormalization
{
    /// <summary>
    /// Unspecified kind is treated as local time, then converted; for example 09:00 Unspecified at
    /// UTC+2 becomes 07:00 UTC.
    /// </summary>
    public static DateTimeOffset ToUtc(DateTime value) =>
        value.Kind switch
        {
            DateTimeKind.Utc   => new DateTimeOffset(value, TimeSpan.Zero),
            DateTimeKind.Local => new DateTimeOffset(value).ToUniversalTime(),
            _                  => new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Local)).ToUniversalTime(),
        };
}
