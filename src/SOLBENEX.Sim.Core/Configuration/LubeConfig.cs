using System.ComponentModel.DataAnnotations;

namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>
/// The active lubricating system: one pump, one cooler, one sump, category-1 gearbox oil at 46 cSt,
/// total charge <c>OilSumpLitres</c> = 400 L — tank + piping network + gearbox internal (TSG
/// Burbo §3.3). Filtration: 12.5 μm paper filter to the gearbox, 13 μm cartridge and 3 μm bypass
/// to the generator (EG2.2-101/106).
/// </summary>
public sealed class LubeConfig
{
    /// <summary>Total oil charge — TSG Burbo states "400L, TSG" (§3.3).</summary>
    [Range(10, 10_000)] public double OilSumpLitres { get; set; } = 400;
    /// <summary>Heated oil target — the 52 °C heater-off set-point the pre-energization chain drives
    /// to (SOLBENEX 5–7 MW-DC commissioning report foot 1).</summary>
    [Range(30, 90)] public double OilHeatedTargetC { get; set; } = 52;
    /// <summary>Warm-up low-pass time constant (s) feeding the oil node (PQI Burbo §3).</summary>
    [Range(30, 3600)] public double OilWarmupTauSec { get; set; } = 780;
    /// <summary>Gearbox may not start below this oil temperature — AGMApsEq §7 (ported to Burbo).</summary>
    [Range(20, 80)] public double MinRunupOilTempC { get; set; } = 40;

    // Thermal-node physics (CWF2.2 §7.5 — derived, not asserted). dT/dt = (h·fHeat − (k0 + kc·T))/(ρ·V·cp)
    // with ρ·V·cp = OilDensityKgPerL × OilSumpLitres × OilSpecificHeatJPerKgK (≈ 0.87×400×2000 ≈ 696 kJ/K,
    // lumped charge incl. network + pipe); heater + the gearbox's converted losses bring the column
    // to the heated target in a couple of τ, where heat-gain = heat-loss (the heater neither
    // saturates nor starves). Every value is tunable from the post-commissioning physics report.
    /// <summary>Oil density (kg/L) for the lumped thermal-mass capacity ρ·V·cp.</summary>
    [Range(0.6, 1.2)] public double OilDensityKgPerL { get; set; } = 0.87;
    /// <summary>Mineral-oil specific heat (J/kg/K) for the thermal-node ODE.</summary>
    [Range(1000, 3000)] public double OilSpecificHeatJPerKgK { get; set; } = 2000;
    /// <summary>Constant heat-loss term k0 (W/K) so the column holds the heated target.</summary>
    [Range(50, 20_000)] public double OilHeatLossWPerK { get; set; } = 1160;
}
