using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>
/// The DC motor + its drive module (TG-1600-class: ABB DCS800 whose output "matches the rated
/// input of the Main Generator", TSG — Generator &amp; DC Drive). It drives the shaft via the
/// gear-coupling torque. Per-frame-size quantities will differ (TSG addendum §2.3); these are the
/// default sized-up-1 set. Parameter values are starter assumptions, sourced from each unit's TSG
/// (CWF2.2 §7.2). The torque/speed envelope follows the standard industrial motorized-drive
/// characteristic (ABB DC drive manual; <c>Wind_Turbine_Manual/Turbine_Manual_22</c> §2.A.5.b):
/// constant torque to rated speed, then field-weakening constant power to the top speed — so an
/// under-driven shaft develops torque *above* the full-speed value (startability). These quantities
/// are calibration-tunable from the unit's post-commissioning physics report.
/// </summary>
public sealed class DcDriveConfig
{
    public string Name { get; set; } = "SOLBENEX-DCD-10";
    public string DriveModel { get; set; } = "ABB DCS800-class";

    /// <summary>Rated output report power (kW). An 11 MW field-forced wound machine needs a multi-MW
    /// drive — the starting torque pull-in force plus the rotor inertia is the dominant requirement
    /// (TSG reports a ~261 kN pull-in on an 11 MW machine).</summary>
    [Range(1, 1_000_000)] public double RatedPowerKw { get; set; } = 11_000;
    [Range(48, 10_000)] public double RatedArmatureVoltageV { get; set; } = 1400;     // = max source string (TSG)
    /// <summary>
    /// Divides RatedTorqueNm in TorqueConstantNmPerA. At the rated 1400 V it draws 11.76 MW of
    /// armature power (1400 × 8400).
    /// </summary>
    [Range(1, 50_000)] public double RatedArmatureCurrentA { get; set; } = 8400;
    /// <summary>Armature resistance (Ω) — set by the drive's C/E-frame size, NOT the DC source.</summary>
    [Range(0, 10)] public double ArmatureResistanceOhm { get; set; } = 0.012;

    /// <summary>Rated (base) motor speed — the flux-weakening onset.</summary>
    [Range(1, 30_000)] public double RatedSpeedRpm { get; set; } = 3000;
    /// <summary>Maximum overspeed-safe motor speed — constant-power field weakening reaches here.</summary>
    [Range(1, 40_000)] public double MaxSpeedRpm { get; set; } = 3600;
    /// <summary>Peak current limit as a multiple of rated armature current (startup torque boost).</summary>
    [Range(1.0, 4.0)] public double PeakCurrentPu { get; set; } = 1.8;
    /// <summary>Starting current-limit ramp: the maximum rate the drive raises its current demand,
    /// in per-unit-of-rated per second (ABB DCS800 I/f starting — SOLBENEX Electrical commissioning
    /// report §2.1). A finite rise lets the cranking inrush dip ride through and recover rather
    /// than trip-loop.</summary>
    [Range(1, 1000)] public double CurrentRiseRatePuPerSec { get; set; } = 40;

    /// <summary>Electrical inner current-loop bandwidth (Hz). A modern drive's armature-current PI
    /// loop is 50–300 Hz (DCD-101).</summary>
    [Range(10, 2000)] public double CurrentLoopBandwidthHz { get; set; } = 200;

    // ---- speed-loop behaviour (TSG f_startup) -----------------------------------------------
    /// <summary>Shaft acceleration cap (rpm/s) during cranking before the machine has come up to rated
    /// speed — the TSG report pins the run-up at 25–40 rpm/s. Once at rated speed the drive runs the
    /// synchronous motor *flux-weakened* (constant-power band), whose acceleration under a *fixed*
    /// excitation setpoint is field- and winding-limited, not speed-PI-clamped (Electrical report §2.1).</summary>
    [Range(1, 100_000)] public double MaxAccelRpmPerSec { get; set; } = 25;
    /// <summary>Shaft deceleration cap (rpm/s) during shutdown (TSG f_shutdown ~40 rpm/s).</summary>
    [Range(1, 100_000)] public double MaxDecelRpmPerSec { get; set; } = 40;
    /// <summary>Speed-loop proportional gain (N·m per rpm). A pure-P outer loop on the inertia is
    /// first-order, so it does not ring the protective trip chains.</summary>
    [Range(0.01, 1_000_000)] public double SpeedLoopGainNmPerRpm { get; set; } = 2000;

    /// <summary>
    /// Fraction of drive input delivered to the shaft. At 0.96, 11,000 kW out needs about 11,458 kW
    /// in.
    /// </summary>
    [Range(0.5, 1.0)] public double Efficiency { get; set; } = 0.96;
    /// <summary>
    /// When false, TorqueCeilingAt gives zero torque above RatedSpeedRpm.
    /// </summary>
    public bool FieldWeakeningEnabled { get; set; } = true;
    /// <summary>Regen back into the inverters — CWF2.2 §1.7 "regenerative by exception".</summary>
    public bool RegenCapable { get; set; } = true;

    /// <summary>Bearing + windage viscous friction torque model: T_fric = k·ω.</summary>
    [Range(0, 1000)] public double WindageCoeffNmPerRadPerSec { get; set; } = 5;

    // Derived electrical characterisation of the DC machine itself (TSG addendum §2.3 — derived,
    // not asserted: the docx gives only slider points + ~96% efficiency).
    [JsonIgnore] public double RatedOmega => RatedSpeedRpm * 2.0 * Math.PI / 60.0;
    /// <summary>
    /// Rated torque = P/ω: 11,000 kW at 3000 rpm (ω ≈ 314.16 rad/s) gives about 35,014 N·m. It is
    /// zero when the speed is not positive, so nothing divides by zero.
    /// </summary>
    [JsonIgnore] public double RatedTorqueNm => RatedOmega > 1e-6 ? (RatedPowerKw * 1000.0) / RatedOmega : 0;
    /// <summary>
    /// 35,014 N·m / 8400 A ≈ 4.17 N·m per A. It is zero when the rated current is not positive.
    /// </summary>
    [JsonIgnore] public double TorqueConstantNmPerA => RatedArmatureCurrentA > 1e-6 ? RatedTorqueNm / RatedArmatureCurrentA : 0;
    /// <summary>
    /// Scales with PeakCurrentPu: 35,014 × 1.8 ≈ 63,025 N·m by default.
    /// </summary>
    [JsonIgnore] public double PeakTorqueNm => RatedTorqueNm * PeakCurrentPu;

    /// <summary>Torque ceiling (N·m) available at a given mechanical speed: peak torque up to rated
    /// speed, then constant-power (T = Prated/ω) up to <see cref="MaxSpeedRpm"/>, held at the
    /// top-speed value beyond; zero above rated speed when field weakening is disabled.
    /// This field-weakening envelope is what lets a slowed shaft out-pull its full-speed torque.</summary>
    public double TorqueCeilingAt(double rpm)
    {
        // A non-positive rated speed also returns peak torque, so the division below never sees a
        // zero base speed. Negative rpm lands here as well.
        if (rpm <= RatedSpeedRpm || RatedSpeedRpm <= 0) return PeakTorqueNm;   // constant torque region
        // Only reached with rpm above RatedSpeedRpm, so this always returns 0 when field weakening
        // is off.
        if (!FieldWeakeningEnabled) return rpm <= RatedSpeedRpm ? PeakTorqueNm : 0;
        // Math.Min holds the ceiling at its top-speed value beyond MaxSpeedRpm. For example, 3300
        // rpm gives 63,025 × 3000/3300 ≈ 57,296 N·m, and 3600 rpm or more gives about 52,521 N·m.
        return PeakTorqueNm * (RatedSpeedRpm / Math.Min(rpm, MaxSpeedRpm));    // constant-power region
    }
}
