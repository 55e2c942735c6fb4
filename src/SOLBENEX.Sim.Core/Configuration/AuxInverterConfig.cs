using System.ComponentModel.DataAnnotations;

namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>
/// The **SOLBENEX auxiliary inverter** ("Inv SOLBENEX" — TSG Burbo unit; CWF2.2 §9.1): a SOLBENEX-rating,
/// water-cooled supply that powers the unit's own auxiliary / skid systems — the cooling package,
/// the exciter power module, and the gear-oil pump — through a main AC breaker (PQI IDF 2.2 main AC
/// breaker). It is the unit's in-skid house load, distinct from the vessel-level distribution
/// inverters (<see cref="InverterConfig"/>, CWF2.2 §9.3). It stays normally online — the *derate*
/// case (CWF2.2 §10.2) is the pump running the sump on the inverter while the machine standby-cools,
/// so a standby unit is healthy with this inverter still closed. When the machine or the outboard
/// grid trips the auxiliary supply de-energises with it: the water-cooled capacitors cannot hold
/// their cool-on-hot-machine stress against a fault transient, and the GTPAC fault protocol trips
/// every auxiliary supply to clear a machine fault.
/// </summary>
public sealed class AuxInverterConfig
{
    /// <summary>
    /// Identifier string only; none of the shown members read it, and it has no Range check.
    /// </summary>
    public string Name { get; set; } = "SOLBENEX-AUXINV-100";
    /// <summary>Rated aux-load report power (kW) — the unit's cooling + excitation + gear-oil skid (TSG EG2.2-202).</summary>
    [Range(1, 5000)] public double RatedPowerKw { get; set; } = 100;
    /// <summary>Overload limit (per-unit of rated). Beyond it (and a sustain window) the exciter
    /// capacitor block can no longer hold its water-cooled bank and the aux supply drops out.</summary>
    [Range(1.0, 2.0)] public double OverloadPu { get; set; } = 1.15;
    /// <summary>Sustain window (s) at more than <see cref="OverloadPu"/> before the supply trips —
    /// absorbs the cranking inrush so a normal run-up does not drop the skids.</summary>
    [Range(0, 120)] public double OverloadTripSustainSec { get; set; } = 10;
    /// <summary>Nominal AC auxiliary output voltage (V).</summary>
    [Range(110, 1000)] public double OutputVoltageV { get; set; } = 400;
    /// <summary>
    /// Output-to-input power fraction. The Range keeps it at or below 1.0 when validated, so a
    /// validated value never yields more output than input.
    /// </summary>
    [Range(0.7, 1.0)] public double Efficiency { get; set; } = 0.97;
}
