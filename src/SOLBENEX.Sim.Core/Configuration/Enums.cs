namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>Operational state of a unit.</summary>
public enum OperationalState { Stopped, SpinningUp, Synchronising, Online, Tripped }

/// <summary>The DC source that feeds the unit's drive.</summary>
public enum DcSource { WindNativeDc, SolarNativeDc, RectifiedAc, Bess, Other }

/// <summary>How the unit is operated: fully automatic, semi-automatic or manual.</summary>
public enum OperatingMode { FullAuto, SemiAuto, Manual }
