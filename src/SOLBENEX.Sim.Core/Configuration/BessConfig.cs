using System.ComponentModel.DataAnnotations;

namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>
/// Battery storage block — present only on EVFI-variant units (TSG Burbo footnote comments).
/// </summary>
public sealed class BessConfig
{
    public bool HasSmoothing { get; set; } = true;
    [Range(1, 100_000)] public double CapacityKwh { get; set; } = 250;
    [Range(1, 64)] public int StringCount { get; set; } = 2;
    /// <summary>
    /// Percent, not a fraction. 75 on the default 250 kWh block is 187.5 kWh at start, and the
    /// Range floor keeps at least 5 %.
    /// </summary>
    [Range(5, 100)] public double InitialSoCPct { get; set; } = 75;
    /// <summary>Round-trip efficiency — the energy-budget check (ESN §9) compares what PV
    /// delivers with what the BESS pump stage actually delivers net of loss.</summary>
    [Range(0.5, 1.0)] public double RoundTripEfficiency { get; set; } = 0.94;
    /// <summary>
    /// C-rate relative to CapacityKwh. 2.0 on 250 kWh corresponds to 500 kW.
    /// </summary>
    [Range(0.1, 100)] public double MaxCRate { get; set; } = 2.0;
}
