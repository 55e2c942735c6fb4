/*
 * Holds one immutable snapshot of a simulated unit's telemetry: identity and supervisory state,
 * breaker positions, mode selections, the rotating-energy model, DC and AC electrical readings,
 * the solar and battery legs, environment, and service metrics, with remaining readouts grouped in
 * Aux. Every property is init-only, so a frame is filled in by an object initializer and then
 * cannot be reassigned. A changed frame is made as a new copy with a `with` expression. Defaults
 * keep every non-nullable reference property non-null, so a bare `new SolbenexFrame()` is already
 * a usable frame.
 */
using System;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace SOLBENEX.Sim.Core.Telemetry
{
    /// <summary>
    /// As a sealed record it gets compiler-generated value equality, so two frames are equal when
    /// every property compares equal. For ServicesStacked that comparison is by array reference,
    /// and for Aux it is whatever AuxReadouts' own Equals does.
    /// </summary>
    public sealed record SolbenexFrame
    {
        // ---- Common (per-unit identity + supervisory state) ----
        public string UnitId          { get; init; } = "";
        /// <summary>
        /// The timestamp is kept as text alongside the numeric ClockSec, and both are stored as
        /// given. Like UnitId, it defaults to an empty string rather than null, so readers should
        /// test for empty to detect an unset value.
        /// </summary>
        public string TimestampUtc    { get; init; } = "";
        public double ClockSec        { get; init; }
        public bool   UnitEnabled     { get; init; }
        /// <summary>
        /// State is free text with no enum behind it, so any string is accepted. An uninitialized
        /// frame reports "Stopped".
        /// </summary>
        public string State           { get; init; } = "Stopped";
        public double StateElapsedSec { get; init; }
        public bool   SynchroLocked   { get; init; }
        public bool    AutoSyncArmed  { get; init; }
        /// <summary>
        /// This and TripReason are the only nullable strings in the record and default to null,
        /// unlike the other strings, which default to text.
        /// </summary>
        public string? LastInterlockMessage { get; init; }
        public string? TripReason     { get; init; }
        public bool   MainDcClosed    { get; init; }
        public bool   BusBreakerClosed { get; init; }
        public bool   MainAcClosed    { get; init; }
        public bool   AuxAcClosed     { get; init; }

        // ---- Per-unit mode selections (default "Auto") ----
        public string StartupOverrideMode { get; init; } = "Auto";
        /// <summary>
        /// This property, StartupOverrideMode above it and the four below all default to "Auto"
        /// when an initializer does not set them. They are plain strings, so no value set is
        /// enforced here.
        /// </summary>
        public string OperationMode       { get; init; } = "Auto";
        public string AvrMode             { get; init; } = "Auto";
        public string QMode               { get; init; } = "Auto";
        public string ExcitationMode      { get; init; } = "Auto";
        public string VoltageControlMode  { get; init; } = "Auto";

        // ---- Common kinetic / GVAS energy model ----
        public double FreqHz                 { get; init; }
        public double RocofHzPerSec          { get; init; }
        public double ShaftRpm               { get; init; }
        public double GenHeadRpm             { get; init; }
        public double InertiaGvas            { get; init; }
        public double StoredEnergyMjs        { get; init; }
        public double RideThroughSec         { get; init; }

        // ---- Rotary flywheel ----
        public double RimSpeedMps            { get; init; }
        public double DriveTorqueNm          { get; init; }
        public bool   BrakeEngaged           { get; init; }

        // ---- Condition / events ----
        public double VibrationMmS           { get; init; }
        public double DeRatePct              { get; init; }
        /// <summary>
        /// EventSeq is a 64-bit counter, which gives it far more range than an int.
        /// </summary>
        public long   EventSeq               { get; init; }

        // ---- DC input / AC output electrical ----
        public double PdcInW                 { get; init; }
        public double VdcInV                 { get; init; }
        public double IdcInA                 { get; init; }
        public double PacW                   { get; init; }
        public double QacVar                 { get; init; }
        public double Pf                     { get; init; }
        public double PloadW                 { get; init; }
        public double VacV                   { get; init; }
        public double IacA                   { get; init; }
        public double VacLLV                 { get; init; }
        public double VacPNV                 { get; init; }
        public double IacL1A                 { get; init; }
        public double IacL2A                 { get; init; }
        public double IacL3A                 { get; init; }
        public double VRectLLV               { get; init; }
        public double IRectL1A               { get; init; }
        public double IRectL2A               { get; init; }
        public double IRectL3A               { get; init; }

        // ---- Solar bus leg ----
        public double PsolW                  { get; init; }
        public double VsolV                  { get; init; }
        public double IsolA                  { get; init; }

        // ---- Environment ----
        public double IrradianceWm2          { get; init; }
        public double SolarElevationDeg      { get; init; }
        public double CloudPct               { get; init; }
        public double AmbientC               { get; init; }

        // ---- BESS ----
        public double SoCPct                 { get; init; }
        public double StoredKwh              { get; init; }
        public bool   BessCharging           { get; init; }
        public double VbattV                 { get; init; }
        public double IbattA                 { get; init; }
        public double PbattW                 { get; init; }

        // ---- Services / protection ----
        public double NadirHz                { get; init; }
        public double RocofWindowHzPerSec    { get; init; }
        public double GustPu                 { get; init; }
        public double CyclesAvoided          { get; init; }
        public double VarHeadroomKvar        { get; init; }
        /// <summary>
        /// The default is the shared empty array, so the property is never null unless explicitly
        /// set so. Init-only stops reassignment of the array but not changes to its elements.
        /// </summary>
        public string[] ServicesStacked      { get; init; } = Array.Empty<string>();

        // ---- Remaining per-unit readouts ----
        public AuxReadouts Aux               { get; init; } = new();
    }

}
