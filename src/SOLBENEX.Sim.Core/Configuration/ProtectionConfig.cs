using System.ComponentModel.DataAnnotations;

namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>
/// Protection and interlock thresholds — fed by PQI IDF 2.2 (LV05_Hybrid) Interlock 1714 freq/
/// voltage deadbands, Permissives 1715 sync deltas, the WinderIoMap trip roster, and TSG EG2.2-207/208
/// trip settings. Alarm (<c>*DerateC</c>/<c>*AlarmLpm</c>) &lt; trip, with a sustain time on temperature
/// trips so a transient spike does not latch.
/// </summary>
public sealed class ProtectionConfig
{
    // ---- Grid sync permissives (PQI Interlock 1714): nominal target; math = trip bounds ----
    /// <summary>Maximum |Δfreq| (Hz) for the breaker permissive — unit and grid within this on magnitude.</summary>
    [Range(0.01, 1)] public double SyncDeltaFreqHz { get; set; } = 0.10;
    /// <summary>Maximum stator/line |Δphase label| (deg) — phase label within this window.</summary>
    [Range(1, 30)] public double SyncDeltaPhaseDeg { get; set; } = 10.0;
    /// <summary>Maximum |Δvolt| as a fraction — magnitude within this band.</summary>
    [Range(0.005, 0.1)] public double SyncDeltaVoltFraction { get; set; } = 0.02;

    // ---- Generator windings (EG2.2-208: two-point alarm then sustained trip) ----------
    /// <summary>Stator hot-spot alarm (derate warning) °C — TSG EG2.2-208. Default 110 °C (Guide
    /// Part 3: EG2.2-210 stator alarm). Units reporting 135|145|155|160 derate alarm and
    /// 145|155|165|170 trip.</summary>
    [Range(60, 200)] public double StatorDerateC { get; set; } = 110;
    /// <summary>Default 130 °C (Part 3: EG2.2-211 stator trip). Units reporting 145|155|165|170.</summary>
    [Range(80, 250)] public double StatorTripC { get; set; } = 130;
    /// <summary>Sustain time over the trip level before the sequential trip latches (SI s).</summary>
    [Range(0, 600)] public double StatorTripSustainSec { get; set; } = 5;

    /// <summary>Default 95 °C (Part 3: EG2.4-213). Units reporting 115|125|135|140.</summary>
    [Range(60, 160)] public double BearingTripC { get; set; } = 95;

    // ---- Lube/gearbox thermals (EG2.2-100 limits) ----
    [Range(70, 180)] public double OilTripC { get; set; } = 105;
    /// <summary>
    /// Default 115 °C, 10 °C above OilTripC. Like the oil and DC-bus trips, it must hold for
    /// OvertempTripSustainSec before latching.
    /// </summary>
    [Range(70, 180)] public double GearboxTripC { get; set; } = 115;
    // ---- Converter DC node (semiconductor median-life limit) ----
    [Range(50, 130)] public double DcBusTripC { get; set; } = 85;
    /// <summary>SI s each over-temperature trip above must sustain before it latches (CWF2.2 SimTable 12).</summary>
    [Range(0, 120)] public double OvertempTripSustainSec { get; set; } = 5;

    /// <summary>°C margin the WIN alarms come *"a 10C-20C before trip"* (CWF2.2 §13.2).</summary>
    [Range(2, 40)] public double WarningMarginC { get; set; } = 12;
    /// <summary>50 L/min default per maximum service flows. Units reporting 50|100|150 (project-set branch).</summary>
    [Range(0, 5000)] public double OilFlowAlarmLpm { get; set; } = 50;
    [Range(0, 3600)] public double OilAlarmTripSustainSec { get; set; } = 300;   // PQI Permissives 1715
    /// <summary>90 L/min default per maximum service flows. Units reporting 90|120 (project-set branch).</summary>
    [Range(0, 10000)] public double CoolantFlowAlarmLpm { get; set; } = 90;
    /// <summary>
    /// Time the coolant low-flow condition must last before the alarm becomes a trip. It defaults
    /// to the same 300 s as the oil-flow sustain.
    /// </summary>
    [Range(0, 3600)] public double CoolantAlarmTripSustainSec { get; set; } = 300;

    // ---- AC grid protection (EG2.2-204) ----
    /// <summary>Trip when actual freq leaves nominal ± this band (Hz) — IDF2.2 freq-deadband trip.</summary>
    [Range(0.2, 5)] public double GridFreqTripDeviationHz { get; set; } = 1.0;
    /// <summary>Grid-frequency deviation must be sustained this long to trip (SI s SimTable 12).</summary>
    [Range(0, 60)] public double GridFreqTripSustainSec { get; set; } = 5;
    /// <summary>Stator-AC band: trip when the inverter rms leaves ±this fraction of nominal (PQI IDF2.2 volt-deadband pattern).</summary>
    [Range(1.02, 1.3)] public double AcOverVoltagePu { get; set; } = 1.1;
    /// <summary>
    /// Lower edge of the stator-AC band. With AcOverVoltagePu the defaults give a symmetric 0.9–1.1
    /// band, so on an 11,000 V nominal it trips below 9,900 V or above 12,100 V.
    /// </summary>
    [Range(0.5, 0.98)] public double AcUnderVoltagePu { get; set; } = 0.9;
    /// <summary>
    /// One sustain time serves both the over- and under-voltage limits. It is shorter than the 5 s
    /// used for the grid-frequency deviation trip.
    /// </summary>
    [Range(0, 30)] public double AcVoltageTripSustainSec { get; set; } = 2;

    /// <summary>OFLS50 — over-frequency shed (Hz) per CWF2.2 SimTable 11.</summary>
    [Range(50.2, 65)] public double OverFrequencyHz { get; set; } = 52;
    /// <summary>OFLS49 — under-frequency shed (Hz) per CWF2.2 SimTable 11.</summary>
    [Range(40, 49.8)] public double UnderFrequencyHz { get; set; } = 47;
    /// <summary>Out-of-band grid frequency must be sustained this long to trip (PQI NERC MOD IRC GRID_1).</summary>
    [Range(0, 60)] public double FrequencyBandTripSustainSec { get; set; } = 1;
    /// <summary>BESS §3.5 SimTend: trip when |df/dt| exceeds (Hz per second) and sustains this long.</summary>
    [Range(0.1, 5)] public double RocofTripHzPerSec { get; set; } = 1;
    /// <summary>
    /// With the 1 Hz/s threshold, a 0.5 s sustain means frequency has moved at least about 0.5 Hz
    /// before a ROCOF trip can latch.
    /// </summary>
    [Range(0, 5)] public double RocofTripSustainSec { get; set; } = 0.5;
    /// <summary>Reverse-power band, fraction of synchronous frequency (TSG Prog_Myk.py trip_band).</summary>
    [Range(0.01, 0.5)] public double ReversePowerTripPu { get; set; } = 0.05;
    /// <summary>
    /// Reverse power must last 3 s before tripping, so a brief reverse flow during a disturbance
    /// does not latch.
    /// </summary>
    [Range(0, 30)] public double ReversePowerTripSustainSec { get; set; } = 3;
    /// <summary>Loss-of-excitation threshold (p.u. MW while the excitation command has not yet
    /// collapsed — an open supply skips EXC_DISABLE, TSG EG2.2-202). Separation drops it to 0 within
    /// ~10 ms, so the relay sees a true loss-of-excitation the instant it opens; after the chain
    /// settles slip is large on real synchronous reluctance/damper torque and the interlocks never
    /// re-fire. That large-slip operation is the 1 Hz self-sustained regime the real fault shows.</summary>
    [Range(0.05, 0.9)] public double LossOfExcitationPu { get; set; } = 0.5;
    /// <summary>
    /// Loss of excitation must persist this long before the relay trips. At 0, it trips on the
    /// first sample below LossOfExcitationPu.
    /// </summary>
    [Range(0, 10)] public double LossOfExcitationSustainSec { get; set; } = 1;

    // ---- DC supply protection: drive overcurrent (TSG i_dc ≈ 30 kA ≈ 3.6× rated is "exceedingly high")
    /// <summary>DC-bus over-voltage band (fraction of nominal). §13.8 SOLBENEX.TK101.Converter.AbnormalVolts /
    /// TEE_27 RunUpDcVolt — the drive trips outside the band while driving (default ±10 %). Sustained
    /// over <c>TripSustainSec</c> so a momentary bus wobble does not latch (EG0.13 timing). Units
    /// reporting 92/95/10|105/108 percent set this value (project-set branch, Guide Part 3).</summary>
    [Range(1.02, 1.5)] public double DcOverVoltagePu { get; set; } = 1.10;
    /// <summary>DC-bus under-voltage band (fraction of nominal) while driving.</summary>
    [Range(0.3, 0.98)] public double DcUnderVoltagePu { get; set; } = 0.80;
    /// <summary>DC-bus trip sustain time (SI seconds, CWF2.2 SimTable 12).</summary>
    [Range(0, 30)] public double DcVoltageTripSustainSec { get; set; } = 1;
    /// <summary>
    /// Multiple of rated armature current. 2.0 on 8400 A is 16,800 A, a margin above the drive's
    /// own 1.8 pu limit (15,120 A), and well under the ~3.6× level the section heading cites.
    /// </summary>
    [Range(1.2, 5)] public double DcOvercurrentPu { get; set; } = 2.0;
    /// <summary>Sustain before an over-current / over-torque trip latches (SI s CWF2.2 SimTable 12).</summary>
    [Range(0, 5)] public double DcOvercurrentSustainSec { get; set; } = 0.2;

    /// <summary>Over-speed band for Burbo TSG EG2.2-206/207 (% of design speed with ramp, Guide Part 3):
    /// above this the machine electrically accelerates; the chain brakes to ~design 15 rpm by the
    /// measured ~2.79 s DEOS. 110 % is the Burbo default; units reporting 103|120 set it (project-set branch).</summary>
    [Range(1.02, 1.5)] public double OverspeedTripFraction { get; set; } = 1.1;
    /// <summary>Brake-apply band for over-speed above synchronous (fraction of NominalRpm). Five
    /// rpm on 1500 (Burbo TSG EG2.2-206); units reporting 3|4|6|7 band set it (project-set branch).</summary>
    [Range(1.0, 1.2)] public double BrakeApplyFraction { get; set; } = 1.0033;
    /// <summary>Mechanical over-torque (p.u. of rated torque) — the §13.2 *"oil &amp; bearing"* protection class.</summary>
    [Range(1.2, 5)] public double OverTorqueTripPu { get; set; } = 2.5;
    /// <summary>
    /// Independent of DcOvercurrentPu even though both default to 2.0. Changing one does not move
    /// the other.
    /// </summary>
    [Range(1.2, 5)] public double OvercurrentTripPu { get; set; } = 2.0;
    /// <summary>Bearing rms-vibration two-point alarm then sustained trip (mm/s SI, ISO 10816 / Guide EG2.2-209, 12k SimTable).</summary>
    [Range(1, 20)] public double VibrationAlarmMmS { get; set; } = 4.0;
    /// <summary>TSG EG2.2-209 7.1/09.0; units reporting 6.9–9.5 set it (project-set). 7.1 default.</summary>
    [Range(2, 30)] public double VibrationTripMmS { get; set; } = 7.1;
    /// <summary>
    /// Vibration must stay above VibrationTripMmS this long before tripping. The 4.0 mm/s alarm
    /// gives warning well before the 7.1 mm/s trip.
    /// </summary>
    [Range(0, 30)] public double VibrationTripSustainSec { get; set; } = 1;

    /// <summary>Fault reset-lockout: every trip latches (sequential-trip principle) until reset.</summary>
    [Range(0, 600)] public double ResetLockoutSec { get; set; } = 60;
}
