using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>
/// The wind-turbine shaft rotor acting as inertia. Sized-up-1 default (a big machine's rotor rides
/// on its own inertia through a mains dip — the §13.6 *"2-3 s"* rotor-supply window, CWF2.2 §7.4;
/// Burbo TSG EG2.2-106 freewheel 53.29 s). Derivation grounded in
/// <c>Wind_Turbine_Manual/Turbine_Manual_22</c> §2.A.5.b–c.
/// NOTE the hub-side effective inertia is roughly twice this (a 1:100 cascade referenced to the
/// shaft, CWF2.2 §7.2) — calibration-tunable from the post-commissioning physics report.
/// </summary>
public sealed class ShaftConfig
{
    /// <summary>Rotor OD; rotor shaft speed 1500 rpm (hub 15 rpm through the 1:100 cascade).</summary>
    [Range(0.2, 3)] public double OuterDiameterM { get; set; } = 1.4;
    /// <summary>
    /// MassTonnes, not ImpliedMassKg, feeds InertiaKgM2. Editing length or density leaves the
    /// inertia unchanged.
    /// </summary>
    [Range(0.3, 60)] public double MassTonnes { get; set; } = 10;
    /// <summary>Physical axial rotor length, used for the implied-mass check.</summary>
    [Range(0.5, 30)] public double LengthM { get; set; } = 6.096;
    /// <summary>Rotor material density (kg/m³), used for the implied-mass check.</summary>
    [Range(2000, 12000)] public double DensityKgPerM3 { get; set; } = 7850;
    /// <summary>
    /// Tangential acceleration at the outer radius, in m/s². It is divided by RadiusM, so a larger
    /// diameter gives a slower angular run-up for the same value.
    /// </summary>
    [Range(0.05, 20)] public double RunupRimAccelMps2 { get; set; } = 1.1;

    [JsonIgnore] public double RadiusM => OuterDiameterM / 2.0;
    /// <summary>
    /// With RadiusM this sets the inertia: 10,000 kg at 0.7 m gives ½·10,000·0.49 = 2450 kg·m².
    /// </summary>
    [JsonIgnore] public double MassKg => MassTonnes * 1000.0;
    /// <summary>CWF2.2 §7.4: closed-form I = ½·m·r² — the only authoritative rotor-inertia path.</summary>
    [JsonIgnore] public double InertiaKgM2 => 0.5 * MassKg * RadiusM * RadiusM;
    /// <summary>
    /// Stored kinetic energy in MJ. With 2450 kg·m², 1500 rpm (ω ≈ 157.1 rad/s) holds about 30.2
    /// MJ. The squared speed makes negative rpm give the same energy.
    /// </summary>
    public double StoredEnergyMjAt(double rpm)
    {
        var omega = rpm * 2.0 * Math.PI / 60.0;
        return 0.5 * InertiaKgM2 * omega * omega / 1e6;     // E = ½·I·ω², J → MJ
    }
    /// <summary>Run-up angular acceleration from the rim acceleration: α = a/r (CWF2.2 §7.4).</summary>
    [JsonIgnore] public double RunupAccelRadPerSec2
        => RadiusM > 1e-6 ? RunupRimAccelMps2 / RadiusM : 0;
    /// <summary>
    /// Converts back to rpm/s: 1.1 m/s² / 0.7 m ≈ 1.571 rad/s² ≈ 15.0 rpm/s. It is zero when the
    /// radius is not positive.
    /// </summary>
    [JsonIgnore] public double RunupAccelRpmPerSec
        => RunupAccelRadPerSec2 * 60.0 / (2.0 * Math.PI);
    /// <summary>Rim speed vs shaft speed: v = r·ω (CWF2.2 §7.4, Step 2 — AccTip chain).</summary>
    public double RimSpeedMps(double rpm) => RadiusM * rpm * 2.0 * Math.PI / 60.0;

    /// <summary>Implied mass for the solid cylinder of this radius/length (informational).</summary>
    [JsonIgnore] public double ImpliedMassKg
        => DensityKgPerM3 * Math.PI * RadiusM * RadiusM * LengthM;
}
