using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>
/// The wound-rotor main generator. Concrete dimensions/performance follow each unit's TSG
/// generator spec; these are the default sized-up-1 set (CWF2.2 §7.3). Characterisation grounded
/// in <c>Wind_Turbine_Manual/Turbine_Manual_22</c> §2.1. Every value is
/// calibration-tunable from the unit's post-commissioning physics report — none is asserted beyond
/// the TSG footnotes.
/// </summary>
public sealed class GenHeadConfig
{
    public string Name { get; set; } = "SOLBENEX-GEN-10";

    /// <summary>Rated apparent power (MVA) — PQI IDF 2.2 RatedMVA, TSG EG2.2-1001 (Burbo 20 MVA line-to-line).</summary>
    [Range(0.01, 2000)] public double RatedMva { get; set; } = 20;
    /// <summary>Rated line-to-line voltage (V) — the setpoint the AVR holds while energized.</summary>
    [Range(110, 36_000)] public double RatedVoltageV { get; set; } = 11_000;
    /// <summary>
    /// RatedPowerMw multiplies by this: 20 MVA × 0.85 = 17 MW.
    /// </summary>
    [Range(0.5, 1.0)] public double RatedPowerFactor { get; set; } = 0.85;
    /// <summary>Pole count — with gear_cpls 2:1 (PQI IDF 2.2 GearCouplingRatio), the generator turns at
    /// 2× the 1500 rpm rotor shaft = 3000 rpm. 4 poles ↔ 50 Hz, 2 poles ↔ 60 Hz; this machine is 4-pole.</summary>
    [Range(2, 64)] public int Poles { get; set; } = 4;
    /// <summary>Nominal grid frequency the synchronous speed (60·f/p) is tied to.</summary>
    [Range(45, 65)] public double RatedFrequencyHz { get; set; } = 50;

    // Per-unit reactances / resistance — rotor-referred unit base.
    [Range(0.1, 4.0)] public double SynchronousReactanceXdPu { get; set; } = 1.8;
    [Range(0.05, 1.0)] public double TransientReactanceXdPu { get; set; } = 0.30;
    [Range(0.01, 0.6)] public double SubtransientReactanceXdPu { get; set; } = 0.20;
    [Range(0.0, 0.2)] public double StatorResistanceRaPu { get; set; } = 0.005;
    /// <summary>Inertia constant H (s) = stored kinetic energy / rated apparent power (DCD-112).</summary>
    [Range(0.5, 30)] public double InertiaConstantHSec { get; set; } = 6;

    // AVR chain: raw error → K_A/(1+sT_A) → clamp → flux target → error (CWF2.2 §7.5).
    [Range(1, 1000)] public double AvrGainKa { get; set; } = 200;
    /// <summary>
    /// StepFieldFlux uses at least 2.5 s while flux rises and this value while it falls. With 0.5 s
    /// the field builds five times slower than it bleeds off.
    /// </summary>
    [Range(0.01, 10)] public double AvrTimeConstantTaSec { get; set; } = 0.5;
    [Range(1.0, 5.0)] public double ExciterCeilingPu { get; set; } = 2.5;          // field() clamps to this
    [Range(0.5, 20)] public double FieldTimeConstantTd0Sec { get; set; } = 6;

    // Stator temperature node: ODE T' = (f(I)+f(MW)-h(T))/τ_thermal (CWF2.2 §7.5.8).
    [Range(10, 7200)] public double StatorThermalTimeConstantSec { get; set; } = 600;
    [Range(10, 200)] public double StatorRiseAtRatedC { get; set; } = 80;           // winding rise above coolant at rated load (TSG)
    [Range(1, 5000)] public double CoolantRatedFlowLpm { get; set; } = 180;         // pump design-point flow

    // ---- Nameplate characterisation (for the reports & SPF — IDF2.2 PQI) — derived.
    [JsonIgnore] public double SynchronousSpeedRpm => 120.0 * RatedFrequencyHz / Poles;
    /// <summary>
    /// At 50 Hz and 4 poles this is 1500 rpm × 2π / 60 ≈ 157.08 rad/s.
    /// </summary>
    [JsonIgnore] public double SynchronousOmega => SynchronousSpeedRpm * 2.0 * Math.PI / 60.0;
    [JsonIgnore] public double RatedPowerMw => RatedMva * RatedPowerFactor;
    /// <summary>
    /// Defaults: 6 s × 20 MVA = 120 MJ.
    /// </summary>
    [JsonIgnore] public double StoredEnergyMj => InertiaConstantHSec * RatedMva;     // H = E/MVA
    /// <summary>
    /// From E = ½Jω² with E = H·S, so J = 2·H·S/ω². Defaults: 240e6 / 157.08² ≈ 9,727 kg·m². A zero
    /// omega returns 0 instead of dividing by zero.
    /// </summary>
    [JsonIgnore] public double RotorInertiaKgM2 => SynchronousOmega > 1e-6 ? 2.0 * InertiaConstantHSec * RatedMva * 1e6 / (SynchronousOmega * SynchronousOmega) : 0;
}
