using SOLBENEX.Sim.Core.Configuration;

namespace SOLBENEX.Sim.Core.Telemetry;

/// <summary>Severity of a logged event.</summary>
public enum EventSeverity { Info, Ok, Warn, Alarm }

/// <summary>One entry of the unit's event log, numbered so a consumer pulls only what it has not
/// yet seen (<see cref="Engine.UnitState.EventsAfter"/>).</summary>
public sealed record SimEvent
{
    /// <summary>
    /// Assigned by UnitState.LogEvent from 1 upward; the key that EventsAfter compares against.
    /// </summary>
    public long Seq { get; init; }
    public double ClockSec { get; init; }
    /// <summary>
    /// Empty-string defaults keep the text fields non-null for consumers.
    /// </summary>
    public string TimestampUtc { get; init; } = "";
    public EventSeverity Severity { get; init; }
    public string Category { get; init; } = "";
    public string Message { get; init; } = "";
}
