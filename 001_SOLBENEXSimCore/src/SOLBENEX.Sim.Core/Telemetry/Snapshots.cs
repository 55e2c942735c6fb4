using SOLBENEX.Sim.Core.Configuration;

namespace SOLBENEX.Sim.Core.Telemetry;

/// <summary>Severity of a logged event.</summary>
public enum EventSeverity { Info, Ok, Warn, Alarm }
