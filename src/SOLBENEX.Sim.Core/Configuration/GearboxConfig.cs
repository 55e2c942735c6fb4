using System.ComponentModel.DataAnnotations;

namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>
/// Gearbox: rotor shaft ↔ DC motor + alternator coupling. The generator runs at 3000 rpm = twice
/// the 1500 rpm rotor, so this must be a 2:1 step-up ratio (TSG addendum §4.1).
/// </summary>
public sealed class GearboxConfig
{
    /// <summary>Shaft-to-generator speed ratio. 2.0 = gen speed is twice shaft speed (TSG EG2.2-105).</summary>
    [Range(1.0, 10.0)] public double ShaftToGenRatio { get; set; } = 2.0;
    /// <summary>
    /// Transmission efficiency. At 0.985, 1.5 % is lost in the gears, about 165 kW of 11 MW.
    /// </summary>
    [Range(0.8, 1.0)] public double Efficiency { get; set; } = 0.985;
    [Range(1, 5000)] public double OilSumpLitres { get; set; } = 120;
}
