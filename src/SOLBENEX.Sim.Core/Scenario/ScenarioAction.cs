/*
 * Lists the ten kinds of action a scenario can apply, from breaker and mode changes to grid and
 * ambient conditions.
 */
namespace SOLBENEX.Sim.Core.Scenario;

public enum ScenarioAction { Breaker, Mode, Setpoint, Ancillary, AutoSync, ResetTrip, EStop, GridFreq, GridVoltage, AmbientAir }
