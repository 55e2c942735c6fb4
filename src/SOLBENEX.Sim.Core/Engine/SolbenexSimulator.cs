/*
 * Simulates one unit in which a DC drive, fed by a configurable DC source with optional battery
 * smoothing, spins a shaft that turns a generator head through a gearbox and can be breakered onto
 * the grid. Operator commands (launch presets, breakers, modes, setpoints, ancillary selectors,
 * auto-sync, emergency stop, trip reset) write into the shared UnitState, and Blocked records and
 * logs each rejection. Step splits the requested time into sub-steps, and each sub-step runs a
 * fixed pipeline: state machine, export power, shaft dynamics, field, frequency and phase, DC
 * power flows, AC readings, thermal model, auxiliary readouts, protections, synchroscope lock and
 * KPIs, ending in a frame snapshot. The stages pass results to each other through private fields,
 * so their order matters. Every public method and LatestEventSeq take the same lock, so commands
 * and stepping never interleave.
 */
using System;
using System.Collections.Generic;
using SOLBENEX.Sim.Core.Configuration;
using SOLBENEX.Sim.Core.Telemetry;

namespace SOLBENEX.Sim.Core.Engine;

/// <summary>
/// The grid and environment inputs (GridFrequencyHz, GridVoltagePu, AmbientAirTempC,
/// CoolingWaterInletC) are plain settable properties read by each sub-step; they are not taken
/// under the lock, so a value changed mid-Step is picked up by whichever sub-step reads it next.
/// </summary>
public sealed class SolbenexSimulator
{
    /// <summary>Default physics step and the interactive cadence (1 / 20 s).</summary>
    public const double DefaultStepSec = 0.05;

    /// <summary>
    /// Break-guard: even a multi-second catch-up advances as ≤ <c>MaxSubStepSec</c>
    /// finite-difference sub-steps per call, so no thermal lag jumps in one Euler step.
    /// </summary>
    public double MaxSubStepSec { get; } = 0.02;

    /// <summary>
    /// Caps the sub-step count of one Step call. With MaxSubStepSec at 0.02 s the cap covers 8 s
    /// exactly; beyond that the sub-steps grow, e.g. a 10 s call gives ceil(500) clamped to 400
    /// sub-steps of 0.025 s each.
    /// </summary>
    private const int MaxSubStepsPerCall = 400;
    private const double TwoPi           = 2.0 * Math.PI;

    /// <summary>
    /// Simulated seconds since construction, advanced only by StepOnce. It stamps state entries,
    /// drives the trip-reset lockout and picks the time buckets used for phase imbalance and
    /// readout jitter.
    /// </summary>
    private double   _clockSec;
    /// <summary>
    /// Simulated UTC wall clock, advanced in lock-step with _clockSec; it timestamps events and
    /// frames and sets the sun position for a solar source.
    /// </summary>
    private DateTime _nowUtc;
    /// <summary>
    /// Grid frequency as seen at the previous Step call; Step differences against it to get the
    /// grid RoCoF.
    /// </summary>
    private double   _prevGridHz;
    /// <summary>
    /// Active export in watts for the current sub-step, written by ComputeExport and read by the
    /// Online shaft torque, the AC currents, the reverse-power protection and the frame.
    /// </summary>
    private double   _peW;
    /// <summary>
    /// Reactive power in var and power factor, both set by ComputeExport; outside Online they are
    /// forced to 0 and 1.0 so the current formulas never divide by zero.
    /// </summary>
    private double   _qVar;
    private double   _pf;
    /// <summary>
    /// Mechanical power at the shaft in watts, set by StepDriveAndShaft or StepSwing;
    /// ComputePowerFlows turns it into the DC bus load and BuildAux into gearbox torque.
    /// </summary>
    private double   _pMechW;
    /// <summary>
    /// DC-side readings of the current sub-step, filled in by ComputePowerFlows; _pdcInW excludes
    /// the auxiliary load while _idcInA includes it.
    /// </summary>
    private double   _pdcInW;
    private double   _vdcInV;
    private double   _idcInA;
    private double   _vdcBusV;
    /// <summary>
    /// Export as a fraction of nameplate, 0 whenever the unit is not Online; the thermal model
    /// squares it for stator heating and scales coolant, oil and DC-bus rises with it.
    /// </summary>
    private double   _genLoadFrac;
    /// <summary>
    /// Shaft speed as a fraction of synchronous speed, clamped to 0..1.2. Heaters use it as a
    /// "nearly still" test (below 0.1 or 0.2), and flows, pressures and vibration scale with it.
    /// </summary>
    private double   _activeFrac;
    /// <summary>
    /// Electrical frequency implied by the shaft speed, forced to 0 while field flux is at or below
    /// 0.05 pu.
    /// </summary>
    private double   _genHz;
    /// <summary>
    /// Grid rate of change of frequency, computed once per Step call and held for all its
    /// sub-steps.
    /// </summary>
    private double   _gridRocof;
    /// <summary>
    /// Power the configured DC source delivers this sub-step; StepBess charges or discharges the
    /// battery by its difference from the DC load.
    /// </summary>
    private double   _pDcSourceW;
    /// <summary>
    /// Solar string readings and sky state; DcSourcePower zeroes the first five every sub-step, so
    /// they stay 0 for every non-solar source.
    /// </summary>
    private double   _psolW;
    private double   _vsolV;
    private double   _isolA;
    private double   _irr;
    private double   _elev;
    private double   _cloudPct;
    /// <summary>
    /// Battery readings, rebuilt from scratch by StepBess each sub-step and left at 0 when the BESS
    /// has no smoothing.
    /// </summary>
    private double   _vbattV;
    private double   _ibattA;
    private double   _pbattW;
    private double   _storedKwh;
    private bool     _bessCharging;
    /// <summary>
    /// AC terminal readings: _vacV and _iacA carry single-phase values, the L-L, P-N and per-phase
    /// fields carry three-phase values; ComputeAcOutputs zeroes all of them first, so the unused
    /// set reads 0.
    /// </summary>
    private double   _vacV;
    private double   _iacA;
    private double   _vacLLV;
    private double   _vacPNV;
    private double   _iacL1;
    private double   _iacL2;
    private double   _iacL3;
    /// <summary>
    /// Upstream rectifier line voltage and phase currents, non-zero only for a RectifiedAc source
    /// while the unit is neither Stopped nor Tripped.
    /// </summary>
    private double   _vRectLL;
    private double   _iRect1;
    private double   _iRect2;
    private double   _iRect3;
    /// <summary>
    /// Delivered-flow fractions: the oil, coolant and DC-fan pairs give 0, 0.5 or 1.0 depending on
    /// how many of each pair run, the gearbox circuits give 0 or 1.
    /// </summary>
    private double   _oilPumpFrac;
    private double   _coolPumpFrac;
    private double   _dcFanFrac;
    private double   _gboxOilFrac;
    private double   _gboxCoolFrac;
    /// <summary>
    /// Auxiliary bus demand and its heater share in kW, with the overload flag used to log only on
    /// the rising edge.
    /// </summary>
    private double   _auxLoadKw;
    private double   _auxHeaterKw;
    private bool     _auxOverload;
    private bool     _auxLive;

    /// <summary>
    /// Jump every on-site control into a chosen OM 4.1 launch mode
    /// (simulated time resets to start-of-unit). For a Synchronised/Supporting launch
    /// the shaft is seeded at synchronous speed with Main AC closed; thermal and
    /// ancillary strings are seeded warm.
    /// </summary>
    public void ApplyLaunchMode(LaunchMode mode)
    {
        // OM 4.0  -  every control switched On, all MCBs closed; ready to start. Used by
        // Idle, Synchronised and Supporting.
        void Commission()
        {
            // Sets exactly these eleven selectors to On; any other ancillary (for example the
            // stator heater selectors or a1-dcfan) keeps whatever value it had. Pumps set On pass
            // the run-up permissive even while Stopped, where Auto would not.
            foreach (string c in new[]
                     {
                         "a2-op1", "a2-op2", "a3-cpA", "a3-cpB",       // pumps
                         "b2-fanA", "b2-fanB", "a1-fan1", "a1-fan2",   // cooling fans
                         "a4-gop", "a4-gcp",                            // gearbox circuits
                         "a2-ohtr",                                     // oil heater
                     })
                State.Ancillary[c] = "On";
            // Main AC is deliberately left alone here; Idle leaves it open so the operator must
            // synchronise, while SeedOnline closes it for the online presets.
            State.MainDcClosed     = true;
            State.BusBreakerClosed = true;
            State.AuxAcClosed      = true;
        }
        // All state writes happen under the same lock Step takes, so a launch never lands half-way
        // through a sub-step.
        lock (_gate)
        {
            // Config and environment values are captured once so the local SeedOnline uses the
            // same numbers for both online presets.
            SolbenexUnitConfig cfg = Config;
            double syncRpm = cfg.SynchronousShaftRpm;
            double f0      = cfg.AcTopology.GridNominalHz;
            double air     = AmbientAirTempC;
            double water   = CoolingWaterInletC;

            // ── Online-equivalent warm state, factored out so BOTH Synchronised and
            //    Supporting start with the same readings. They're peers: both Online
            //    and running  -  the ONLY difference is the demanded load (see below).
            void SeedOnline()
            {
                // Closes Main AC directly, bypassing the Synchronising and synchroscope interlocks
                // in SetBreaker, because the preset jumps straight to Online.
                State.MainAcClosed = true;
                State.State        = OperationalState.Online;
                // The chained assignment puts speed reference, shaft speed and the coast-down
                // reference all at synchronous speed, so no run-up or speed-loop transient follows
                // the launch.
                State.SpeedRefRpm  = State.ShaftRpm = State.LastRunningShaftRpm = syncRpm;
                State.FieldFluxPu  = 1.0;
                State.FreqHz       = f0;                  // synced to grid
                State.NadirHz      = f0;
                State.SynchroLocked      = true;
                State.AutoSyncArmed      = false;
                State.OperationMode      = "Auto";
                // Each seeded temperature has a floor, e.g. with 15 degC air and 20 degC water:
                // oil 60, stator max(55, 70) = 70, coolant 28, bearings max(40, 45) = 45, DC bus
                // 37, gearbox oil max(35, 45) = 45.
                State.OilTempC           = Math.Max(60, air);
                State.StatorTempC        = Math.Max(water + 35.0, 70);
                State.CoolantTempC       = water + 8;
                State.BearingTempC       = Math.Max(air + 25.0, 45);
                State.DcBusTempC         = air + 22;
                State.GearboxOilTempC    = Math.Max(air + 20.0, 45);
            }

            // ColdAndDark falls through without touching the state, yet still gets the state-entry
            // stamp and the launch log below.
            switch (mode)
            {
                case LaunchMode.Idle:
                    // OM 4.0: every control on, all MCBs closed, ready to start.
                    // Oil is seeded at least 10 degC above the run-up minimum.
                    Commission();
                    // Example: run-up minimum 40 degC and 15 degC air give 50 degC, so the OM 3.3
                    // oil permissive in RunupBlockReason is already met.
                    State.OilTempC     = Math.Max(air, cfg.Lube.MinRunupOilTempC + 10.0);
                    break;

                case LaunchMode.Synchronised:
                    // A unit that has completed an OM 3.5 synchronise  -  both breakers
                    // closed, committed Online at grid frequency.
                    Commission();
                    SeedOnline();
                    break;

                case LaunchMode.Supporting:
                    /* OM 3.10: a unit dedicated to feeding a third-party sector grid,
                     * fed from this site. NOT a colder thermal state  -  those units sit
                     * at the same warm 'Online' readings as any other machine. The
                     * distinguishing fact is the demanded load: a supporting unit
                     * runs at the bottom of the platform's envelope (OM 3.10), i.e.
                     * ~50 % NP. */
                    Commission();
                    SeedOnline();
                    // ExportPowerW is preset as well as the load demand so ComputeExport's rate
                    // limiter starts at half nameplate; the Synchronised preset leaves
                    // ExportPowerW as it was and ramps up from there instead.
                    State.LoadPercent      = 50.0;
                    State.ExportPowerW     = EffectiveNameplateW * 0.5;
                    break;

                case LaunchMode.ColdAndDark:
                    // OM 3.1  -  blank slate. Re-create the simulator instance for
                    // that (fresh UnitState).
                    break;
            }

            // Restamping state entry makes the next frame's StateElapsedSec and any trip-reset
            // lockout count from the launch, not from the earlier state.
            State.StateEnteredClockSec = _clockSec;
            // Realigns the RoCoF reference so a grid frequency changed before launch does not
            // appear as a rate-of-change spike on the first Step.
            _prevGridHz              = GridFrequencyHz;
            Log(EventSeverity.Info, "LAUNCH", $"Launched directly in {mode} mode (OM 5).");
        }
    }
    /// <summary>
    /// Breaker ids are matched case-insensitively; a null or unknown id is rejected through Blocked
    /// without changing any state. Only closing Main AC is interlocked, and opening any breaker is
    /// always accepted; Advance reacts to the new breaker state on the next sub-step.
    /// </summary>
    public InterlockResult SetBreaker(string breakerId, bool closed)
    {
        lock (_gate)
        {
            // A null id becomes a null switch value and lands in the default branch.
            switch (breakerId?.ToLowerInvariant())
            {
                case "maindc":
                    State.MainDcClosed = closed;
                    break;
                case "busbreaker":
                    State.BusBreakerClosed = closed;
                    break;
                case "mainac":
                    if (closed)
                    {
                        // The gate order is state, then Main DC, then synchroscope, so the reason
                        // reported is the first one that fails.
                        if (State.State != OperationalState.Synchronising)
                        {
                            return Blocked($"Main AC close blocked  -  state is {State.State}, not Synchronising (OM 3.5)");
                        }
                        if (!State.MainDcClosed)
                        {
                            return Blocked("Main AC close blocked  -  Main DC breaker is open (OM 3.4)");
                        }
                        // SynchroLocked is the value UpdateSyncLock left at the end of the last
                        // sub-step, so the close decision uses the most recent stepped readings,
                        // not a fresh measurement.
                        if (!State.SynchroLocked)
                        {
                            return Blocked(
                                $"Synchroscope not locked  -  " +
                                $"deltaf {State.DeltaFreqHz:F3} Hz (tol {Config.Protection.SyncDeltaFreqHz:F2}), " +
                                $"|deltaphi| {State.DeltaPhaseDeg:F2} deg (tol {Config.Protection.SyncDeltaPhaseDeg:F0}), " +
                                $"deltaV {State.DeltaVoltFraction * 100.0:F2} % (tol {Config.Protection.SyncDeltaVoltFraction * 100.0:F0})  -  OM 3.5");
                        }
                    }
                    // Reached both for an accepted close and for any open; once Main AC closes in
                    // Synchronising, the next Advance moves the unit Online.
                    State.MainAcClosed = closed;
                    break;
                case "auxac":
                    State.AuxAcClosed = closed;
                    break;
                default:
                    return Blocked("unknown breaker: " + breakerId);
            }

            // A successful command clears any earlier interlock or run-up block message shown to
            // the operator.
            State.LastInterlockMessage = null;
            Log(EventSeverity.Ok, "BREAKER", breakerId?.ToUpperInvariant() + " " + (closed ? "CLOSE" : "OPEN") + " accepted");
            return InterlockResult.Allow();
        }
    }

    /// <summary>
    /// Validated mode set. Modes (Auto/Manual/Override/Offset) are select-before-execute  - 
    /// invalid values are rejected. No value bounds-clamp.
    /// </summary>
    public InterlockResult SetMode(string control, string mode)
    {
        // Mode values are compared with exact, case-sensitive equality, so "auto" is rejected even
        // though the control names themselves are matched case-insensitively.
        static bool Valid(string v, string[] set) => Array.Exists(set, s => s == v);
        string[] autoManualSet = { "Auto", "Manual" };
        string[] voltSet = { "Auto", "Offset", "Manual" };
        string[] ovrSet = { "Auto", "Override" };

        lock (_gate)
        {
            // Each control accepts only its own set: VoltageControl also allows Offset, and
            // Startup takes Auto or Override instead of Auto or Manual. A rejected value leaves
            // the stored mode unchanged.
            switch (control?.ToLowerInvariant())
            {
                case "avr":
                    if (!Valid(mode, autoManualSet)) return Blocked("AVR: invalid mode " + mode);
                    State.AvrMode = mode; break;
                case "q":
                    if (!Valid(mode, autoManualSet)) return Blocked("Q: invalid mode " + mode);
                    State.QMode = mode; break;
                case "excitation":
                    if (!Valid(mode, autoManualSet)) return Blocked("Excitation: invalid mode " + mode);
                    State.ExcitationMode = mode; break;
                case "operation":
                    if (!Valid(mode, autoManualSet)) return Blocked("Operation: invalid mode " + mode);
                    State.OperationMode = mode; break;
                case "voltagecontrol":
                    if (!Valid(mode, voltSet)) return Blocked("VoltageControl: invalid mode " + mode);
                    State.VoltageControlMode = mode; break;
                case "startup":
                    if (!Valid(mode, ovrSet)) return Blocked("Startup: invalid mode " + mode);
                    // Startup Override is what lets Advance leave Stopped for SpinningUp once
                    // every run-up permissive holds.
                    State.StartupOverrideMode = mode; break;
                default:
                    return Blocked("unknown control: " + control);
            }

            State.LastInterlockMessage = null;
            Log(EventSeverity.Info, "MODE", control?.ToUpperInvariant() + " -> " + mode);
            return InterlockResult.Allow();
        }
    }

    /// <summary>
    /// Setpoint write  -  RANGE-ONLY for the voltage / VAR / excitation / power /
    /// load setpoints. Only structural misuse (unknown key) is rejected.
    /// </summary>
    public InterlockResult SetSetpoint(string key, double value)
    {
        lock (_gate)
        {
            // The nominal is line-to-line for multi-phase topologies and phase-to-ground for
            // single-phase; e.g. 11 000 V gives an AVR range of 9 900 to 12 100 V and an offset
            // range of plus or minus 550 V.
            double nominalV = NominalAcVoltage;
            // Values out of range are clamped, not rejected; only an unrecognised key returns
            // Blocked.
            switch (key?.ToLowerInvariant())
            {
                case "avrsetpoint":
                    State.AvrSetpointV = Math.Clamp(value, nominalV * 0.9, nominalV * 1.1);
                    break;
                case "qsetpoint":
                    // Reactive setpoint is bounded by the generator's rated MVA in either
                    // direction; ComputeExport further limits it to what the capability circle
                    // leaves at the present active power.
                    State.QSetpointMvar = Math.Clamp(value, -Config.GenHead.RatedMva, Config.GenHead.RatedMva);
                    break;
                case "excitation":
                    State.ExcitationPct = Math.Clamp(value, 0, 100);
                    break;
                case "powertarget":
                    // The ceiling is 110 % of nameplate but never below 1 MW, so a zero-nameplate
                    // configuration still has a valid 0..1 range; ComputeExport caps the actual
                    // target at nameplate anyway.
                    State.PowerTargetMw = Math.Clamp(value, 0, Math.Max(Config.EffectiveNameplateMw * 1.1, 1));
                    break;
                case "loadpercent":
                    State.LoadPercent = Math.Clamp(value, 0, 100);
                    break;
                case "voltageoffset":
                    State.VoltageOffsetV = Math.Clamp(value, -nominalV * 0.05, nominalV * 0.05);
                    break;
                case "manualvoltage":
                    State.ManualVoltageV = Math.Clamp(value, nominalV * 0.9, nominalV * 1.1);
                    break;
                default:
                    return Blocked("unknown setpoint: " + key);
            }

            State.LastInterlockMessage = null;
            Log(EventSeverity.Info, "SETPOINT", $"{key} = {value:G4}");
            return InterlockResult.Allow();
        }
    }

    /// <summary>
    /// Set an ancillary Auto / On / Off control (OM 4.0 Auto setup). A missing control
    /// id is rejected; an empty value means Auto.
    /// </summary>
    public InterlockResult SetAncillary(string controlId, string value)
    {
        lock (_gate)
        {
            // A blank or null id is rejected; the value itself is stored without validation.
            // PumpRuns treats anything other than On or Off as Auto, while HeaterSel treats
            // anything other than On or Auto as off.
            if (string.IsNullOrWhiteSpace(controlId))
                return Blocked("missing control id");
            string v = string.IsNullOrWhiteSpace(value) ? "Auto" : value;
            State.Ancillary[controlId] = v;
            State.LastInterlockMessage = null;
            Log(EventSeverity.Info, "ANCILLARY", controlId + " -> " + v);
            return InterlockResult.Allow();
        }
    }

    public InterlockResult ArmAutoSync(bool armed)
    {
        lock (_gate)
        {
            // Arming only sets the flag; StepDriveAndShaft then biases the speed reference toward
            // zero phase, and UpdateSyncLock closes Main AC and disarms at the first lock while
            // Synchronising.
            State.AutoSyncArmed        = armed;
            State.LastInterlockMessage = null;
            Log(EventSeverity.Info, "AUTOSYNC", armed ? "Armed  -  will close Main AC at lock" : "Disarmed");
            return InterlockResult.Allow();
        }
    }

    public InterlockResult EmergencyStop()
    {
        lock (_gate)
        {
            // All four breakers open at once; the next Advance finds the unit already Stopped, and
            // StepDriveAndShaft lets the shaft coast with the drive off.
            State.MainDcClosed = State.BusBreakerClosed = State.MainAcClosed = State.AuxAcClosed = false;
            State.LastRunningShaftRpm = State.ShaftRpm;   // before state drops to Stopped
            State.AutoSyncArmed       = false;
            // A trip is kept as Tripped so its reason and reset lockout survive the E-stop; any
            // other state, even Stopped, becomes Stopped with a fresh entry time.
            if (State.State != OperationalState.Tripped)
            {
                State.State = OperationalState.Stopped;
                State.StateEnteredClockSec = _clockSec;
            }
            // Returning Startup to Auto stops Advance from starting a new run-up as soon as Main
            // DC is closed again.
            State.StartupOverrideMode  = "Auto";
            State.LastInterlockMessage = "E-STOP  -  all breakers open, shaft coasting (OM 6.4)";
            Log(EventSeverity.Alarm, "ESTOP", "Emergency stop  -  all breakers open, shaft coasting (OM 6.4)");
            return InterlockResult.Allow();
        }
    }

    public InterlockResult ResetTrip()
    {
        lock (_gate)
        {
            // Reset applies only to a tripped unit; any other state is reported back and left
            // unchanged.
            if (State.State != OperationalState.Tripped)
            {
                return Blocked($"ResetTrip: not tripped (state = {State.State})");
            }

            // TripUnit stamps the entry time, so this is the time since the trip. Example: lockout
            // 30 s and 12.3 s elapsed give ceil(17.7) = 18 s remaining.
            double elapsed = _clockSec - State.StateEnteredClockSec;
            if (elapsed < Config.Protection.ResetLockoutSec)
            {
                double remaining = Math.Ceiling(Config.Protection.ResetLockoutSec - elapsed);
                return Blocked($"ResetTrip: lockout active, {remaining:F0} s remaining");
            }

            // Breakers may have been closed again through SetBreaker while tripped, so they are
            // all opened; the unit lands in Stopped and needs re-commissioning.
            State.MainDcClosed = State.BusBreakerClosed = State.MainAcClosed = State.AuxAcClosed = false;
            State.State                = OperationalState.Stopped;
            State.StateEnteredClockSec = _clockSec;
            State.TripReason           = null;
            State.LastInterlockMessage = null;
            // Zeroing the sustained-alarm timers means a fresh run starts every sustain window
            // from nothing.
            State.ResetTripTimers();
            State.AutoSyncArmed        = false;
            // Startup back to Auto, so the reset unit cannot spin up again until the operator
            // selects Override.
            State.StartupOverrideMode  = "Auto";
            Log(EventSeverity.Ok, "RESET", "Trip reset -> Stopped (re-commission to restart)");
            return InterlockResult.Allow();
        }
    }

    /// <summary>
    /// The configuration and mutable unit state shared by every command and pipeline stage.
    /// </summary>
    public SolbenexUnitConfig Config { get; }
    public UnitState State { get; }
    /// <summary>
    /// Per-unit grid voltage, applied to the AC terminal voltage only while Online; moving it far
    /// enough trips the AC voltage protection.
    /// </summary>
    public double GridVoltagePu { get; set; } = 1.0;
    /// <summary>
    /// Grid frequency set from outside; it fixes the Online shaft speed, feeds droop and RoCoF, and
    /// is checked by the grid frequency protections.
    /// </summary>
    public double GridFrequencyHz { get; set; }
    public double AmbientAirTempC { get; set; }
    public double CoolingWaterInletC { get; set; }
    /// <summary>
    /// Stator-temperature derating factor between 0.6 and 1.0, recomputed at the start of every
    /// ComputeExport.
    /// </summary>
    private double _deRateFactor = 1.0;
    /// <summary>
    /// Rebuilt each sub-step by BuildAux before EvaluateProtections reads its oil and coolant flow
    /// alarms.
    /// </summary>
    private AuxReadouts _aux = new();

    /// <summary>
    /// Lock shared by every public method; the private pipeline methods assume it is already held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Unseeded, so the power-factor wander, bus voltage ripple and source modulation differ from
    /// run to run.
    /// </summary>
    private readonly Random _rng = new();

    /// <summary>
    /// Without a supplied state, a fresh UnitState is built from the configuration; without a start
    /// time, the simulated clock starts at the current UTC time. Grid frequency, RoCoF reference
    /// and nadir all begin at grid nominal.
    /// </summary>
    public SolbenexSimulator(SolbenexUnitConfig config, UnitState? state = null, DateTime? startUtc = null)
    {
        Config     = config;
        State      = state ?? UnitState.FromConfig(config);
        _nowUtc    = startUtc ?? DateTime.UtcNow;
        GridFrequencyHz = config.AcTopology.GridNominalHz;
        _prevGridHz     = GridFrequencyHz;
        // Seeding the nadir at nominal lets UpdateKpis track the lowest online frequency with a
        // plain minimum.
        State.NadirHz   = GridFrequencyHz;
        AmbientAirTempC    = config.Environment.AmbientAirTempC;
        CoolingWaterInletC = config.Environment.CoolingWaterInletC;
        // The initial event is stamped at clock 0, which is where _clockSec starts before any
        // Step.
        State.LogEvent(0, _nowUtc.ToString("o"), EventSeverity.Info, "SYSTEM",
                       $"Unit {config.Id} initialised  -  cold and dark ({config.EffectiveNameplateMw:F0} MW, {config.StoredEnergyMjAtSync:F0} MWs store, {config.RideThroughSec:F1} s ride-through).");
    }

    /// <summary>
    /// Each event carries both the simulated clock and the simulated UTC time in round-trip ISO
    /// 8601 form.
    /// </summary>
    private void Log(EventSeverity sev, string category, string message)
        => State.LogEvent(_clockSec, _nowUtc.ToString("o"), sev, category, message);

    /// <summary>
    /// Stores the reason as the operator-facing message, logs it as a warning and returns the Block
    /// result; callers return it right away, so a rejected command changes nothing else.
    /// </summary>
    private InterlockResult Blocked(string reason)
    {
        State.LastInterlockMessage = reason;
        Log(EventSeverity.Warn, "INTERLOCK", reason);
        return InterlockResult.Block(reason);
    }

    /// <summary>
    /// Event queries go through the lock so they never read the event log while a sub-step is
    /// writing to it.
    /// </summary>
    public IReadOnlyList<SimEvent> RecentEvents(int n = 200)
    {
        lock (_gate)
        {
            return State.RecentEvents(n);
        }
    }

    /// <summary>
    /// Returns the events logged after the given sequence number, letting a poller pass the last
    /// number it has seen and receive only new ones.
    /// </summary>
    public IReadOnlyList<SimEvent> EventsAfter(long afterSeq)
    {
        lock (_gate)
        {
            return State.EventsAfter(afterSeq);
        }
    }

    public long LatestEventSeq
    {
        get
        {
            lock (_gate)
            {
                return State.LatestEventSeq;
            }
        }
    }

    /// <summary>
    /// Advances the simulation by dtSec seconds of simulated time and returns the frame of the
    /// final sub-step.
    /// </summary>
    public SolbenexFrame Step(double dtSec)
    {
        lock (_gate)
        {
            // Zero or negative requests fall back to one default 0.05 s step, so every call moves
            // time forward.
            if (dtSec <= 0) dtSec = DefaultStepSec;
            // Break-guard: a multi-second catch-up advances as n ≤ MaxSubStepSec
            // sub-steps, each finite-difference, so the thermal first-order lags can't
            // take one jump. Repeated calls still advance INDEPENDENTLY  -  no carried
            // remainder.
            int n = Math.Clamp((int)Math.Ceiling(dtSec / MaxSubStepSec - 1e-9), 1, MaxSubStepsPerCall);
            // Example: 0.05 s gives ceil(2.5) = 3 sub-steps of 0.0167 s; 0.04 s gives 2 of 0.02 s,
            // where the small epsilon keeps rounding noise from making it 3.
            double sub = dtSec / n;
            // Grid RoCoF over the whole call, held through each of its sub-steps.
            _gridRocof = (GridFrequencyHz - _prevGridHz) / dtSec;
            _prevGridHz = GridFrequencyHz;
            // The loop runs at least once because n is at least 1, so the null placeholder is
            // always replaced.
            SolbenexFrame last = null!;
            for (int k = 0; k < n; k++) last = StepOnce(sub);
            return last;
        }
    }

    private SolbenexFrame StepOnce(double dtSec)
    {
        // Time advances first so anything logged in this sub-step carries its new clock and
        // timestamp.
        _clockSec += dtSec;
        _nowUtc    = _nowUtc.AddSeconds(dtSec);

        Advance();
        // Measured after Advance, so a transition this sub-step gives 0; a trip later in the same
        // sub-step does not change the value the frame reports.
        double stateElapsed = _clockSec - State.StateEnteredClockSec;

        // Export comes before the shaft because the Online shaft torque is derived from _peW; the
        // field comes before frequency because _genHz is gated on flux.
        ComputeExport(dtSec);
        StepDriveAndShaft(dtSec, stateElapsed);
        StepFieldFlux(dtSec);
        ComputeFrequencyAndPhase(dtSec);
        // DC flows need this sub-step's mechanical power, and the AC readings need export, power
        // factor and flux, so both follow the shaft and field steps.
        ComputePowerFlows(dtSec);
        ComputeAcOutputs();
        StepThermal(dtSec);
        // The aux readouts must be built before protections, which trip on their flow alarms; sync
        // lock then uses the AC voltages and phase just computed.
        _aux = BuildAux();
        EvaluateProtections(dtSec);
        UpdateSyncLock();
        UpdateKpis(dtSec);
        return BuildFrame(stateElapsed);
    }

    private void Advance()
    {
        // Transit is a no-op when already in the target state, so repeated calls neither restamp
        // the entry time nor log; reaching Online logs as Ok, anything else as Info.
        void Transit(OperationalState target)
        {
            if (State.State == target) return;
            var from = State.State;
            State.State = target;
            State.StateEnteredClockSec = _clockSec;
            EventSeverity sev = target == OperationalState.Online ? EventSeverity.Ok : EventSeverity.Info;
            Log(sev, "STATE", $"{from} -> {target}");
        }

        double syncRpm = Config.SynchronousShaftRpm;
        switch (State.State)
        {
            // A blocked run-up keeps rewriting LastInterlockMessage every sub-step without
            // logging, so the operator sees the current blocker as it changes.
            case OperationalState.Stopped:
                // The shaft does NOT auto-run-up just because MainDc is closed. OM 3.2
                // has a deliberate gated sequence; Stopped stays put until the operator
                // switches the 'Startup' control to 'Override', and then only once
                // every run-up permissive is met.
                if (State.StartupOverrideMode == "Override")
                {
                    string? blockReason = RunupBlockReason();
                    if (blockReason == null)
                    {
                        Transit(OperationalState.SpinningUp);
                    }
                    else
                    {
                        State.LastInterlockMessage = blockReason;
                    }
                }
                break;
            // Opening Main DC during run-up drops straight to Stopped, saving the speed as the
            // coast-down reference.
            case OperationalState.SpinningUp:
                if (!State.MainDcClosed)
                {
                    State.LastRunningShaftRpm = State.ShaftRpm;
                    Transit(OperationalState.Stopped);
                }
                else if (State.ShaftRpm >= 0.967 * syncRpm)    // OM 3.3 / IO 16.11
                {
                    Transit(OperationalState.Synchronising);
                }
                break;
            // Main AC may have been closed by SetBreaker or by AutoSync in the previous sub-step's
            // UpdateSyncLock; either way this is where the unit goes Online.
            case OperationalState.Synchronising:
                if (!State.MainDcClosed)
                {
                    State.LastRunningShaftRpm = State.ShaftRpm;
                    Transit(OperationalState.Stopped);
                }
                else if (State.MainAcClosed)
                {
                    Transit(OperationalState.Online);
                }
                break;
            // Opening Main AC while Online falls back to Synchronising with the shaft still
            // driven, while losing Main DC stops it.
            case OperationalState.Online:
                if (!State.MainDcClosed)
                {
                    State.LastRunningShaftRpm = State.ShaftRpm;
                    Transit(OperationalState.Stopped);
                }
                else if (!State.MainAcClosed)
                {
                    Transit(OperationalState.Synchronising);
                }
                break;
            // Tripped is only left through ResetTrip.
            case OperationalState.Tripped:
                break;
        }

        // Keep the coast-down reference while the shaft is driven.
        switch (State.State)
        {
            // While driven, the coast-down reference follows the shaft every sub-step, so a later
            // stop or trip coasts from the latest speed.
            case OperationalState.SpinningUp:
            case OperationalState.Synchronising:
            case OperationalState.Online:
                State.LastRunningShaftRpm = State.ShaftRpm;
                break;
        }
    }

    /// <summary>
    /// Null when a run-up may begin; otherwise the blocker reason. Used by the
    /// Stopped -> SpinningUp gate (only fires when StartupOverrideMode == 'Override').
    /// </summary>
    private string? RunupBlockReason()
    {
        // Checks run in a fixed order and the first failure is returned, so the operator clears
        // blockers one at a time.
        if (!State.MainDcClosed)
        {
            return "Run-up blocked: Main DC breaker open (OM 3.2)";
        }

        // OM 3.2: LUBE OIL pumps must run before MAIN COOLANT pumps.
        if (!PumpRuns("a2-op1") && !PumpRuns("a2-op2"))
        {
            // While Stopped, a pump on Auto reports not running, so this permissive only passes
            // with a pump selected On, as Commission does.
            return "Run-up blocked: no lube-oil pump running  -  start lubrication (OM 3.2)";
        }
        if (!PumpRuns("a3-cpA") && !PumpRuns("a3-cpB"))
        {
            return "Run-up blocked: no coolant pump running (OM 3.2)";
        }

        // OM 3.3: lube-oil temperature must reach the run-up minimum before the
        // main drive comes on  -  bearings are marginal below this.
        if (State.OilTempC < Config.Lube.MinRunupOilTempC)
        {
            // Example: oil at 32 degC against a 40 degC minimum blocks the run-up until the heater
            // or ambient brings it up.
            return $"Run-up blocked: oil {State.OilTempC:F0}  degC < {Config.Lube.MinRunupOilTempC:F0}  degC  -  warming (OM 3.3)";
        }
        return null;
    }

    /// <summary>
    /// Only the first trip counts: later calls while Tripped are ignored, so when several
    /// protections fire in one pass the recorded reason is the first. Opening every breaker and
    /// stamping the entry time starts the coast-down and the reset lockout.
    /// </summary>
    private void TripUnit(string reason)
    {
        if (State.State == OperationalState.Tripped) return;
        State.MainDcClosed = State.BusBreakerClosed = State.MainAcClosed = State.AuxAcClosed = false;
        State.LastRunningShaftRpm  = State.ShaftRpm;
        State.State                = OperationalState.Tripped;
        State.StateEnteredClockSec = _clockSec;
        State.TripReason           = reason;
        State.LastInterlockMessage = "TRIP: " + reason;
        Log(EventSeverity.Alarm, "PROTECTION", "TRIP  -  " + reason);
    }

    private SolbenexFrame BuildFrame(double stateElapsed)
    {
        // Gen-head speed is shaft speed divided by the ratio, the inverse of how the Online shaft
        // speed is derived from grid frequency.
        double genHeadRpm   = State.ShaftRpm / Config.Gearbox.ShaftToGenRatio;
        // Stored energy in MJ divided by 1000 gives the inertia figure in GVA·s; e.g. 2 000 MJ
        // reads 2.0.
        double storedMj     = Config.Shaft.StoredEnergyMjAt(State.ShaftRpm);
        double inertiaGvas  = storedMj / 1000.0;

        // UnitEnabled is false only for Stopped, so a tripped unit still reads enabled. DeRatePct
        // turns the factor into a percent, e.g. 0.85 gives 15. GustPu is source power over DC
        // demand for a wind source, e.g. 1.03. VarHeadroomKvar is rated VA minus apparent power
        // while Online: 100 MVA, 60 MW and 15 Mvar give 100 - 61.85 = 38.15 Mvar, i.e. about 38
        // 150 kvar.
        return new SolbenexFrame
        {
            UnitId              = Config.Id,
            TimestampUtc        = _nowUtc.ToString("o"),
            ClockSec            = _clockSec,
            UnitEnabled         = State.State != OperationalState.Stopped,
            State               = State.State.ToString(),
            StateElapsedSec     = stateElapsed,

            SynchroLocked       = State.SynchroLocked,
            AutoSyncArmed       = State.AutoSyncArmed,
            LastInterlockMessage= State.LastInterlockMessage,
            TripReason          = State.TripReason,
            MainDcClosed        = State.MainDcClosed,
            BusBreakerClosed    = State.BusBreakerClosed,
            MainAcClosed        = State.MainAcClosed,
            AuxAcClosed         = State.AuxAcClosed,
            StartupOverrideMode = State.StartupOverrideMode,
            OperationMode       = State.OperationMode,
            AvrMode             = State.AvrMode,
            QMode               = State.QMode,
            ExcitationMode      = State.ExcitationMode,
            VoltageControlMode  = State.VoltageControlMode,

            FreqHz              = State.FreqHz,
            RocofHzPerSec       = State.RocofHzPerSec,
            ShaftRpm            = State.ShaftRpm,
            GenHeadRpm          = genHeadRpm,
            InertiaGvas         = inertiaGvas,
            StoredEnergyMjs     = storedMj,
            RideThroughSec      = Config.RideThroughSec,           // constant: sized at sync (OM 1)
            RimSpeedMps         = Config.Shaft.RimSpeedMps(State.ShaftRpm),
            DriveTorqueNm       = State.DriveTorqueNm,
            BrakeEngaged        = State.BrakeEngaged,
            VibrationMmS        = State.VibrationMmS,
            DeRatePct           = Math.Max(0d, (1d - _deRateFactor) * 100d),
            EventSeq            = State.LatestEventSeq,

            PdcInW              = _pdcInW,
            VdcInV              = _vdcInV,
            IdcInA              = _idcInA,

            PacW                = _peW,
            QacVar              = _qVar,
            Pf                  = _pf,
            PloadW              = _peW,

            VacV                = _vacV,
            IacA                = _iacA,
            VacLLV              = _vacLLV,
            VacPNV              = _vacPNV,
            IacL1A              = _iacL1,
            IacL2A              = _iacL2,
            IacL3A              = _iacL3,
            VRectLLV            = _vRectLL,
            IRectL1A            = _iRect1,
            IRectL2A            = _iRect2,
            IRectL3A            = _iRect3,

            PsolW               = _psolW,
            VsolV               = _vsolV,
            IsolA               = _isolA,
            IrradianceWm2       = _irr,
            SolarElevationDeg   = _elev,
            CloudPct            = _cloudPct,
            AmbientC            = AmbientAirTempC,

            SoCPct              = State.SoCPct,
            StoredKwh           = _storedKwh,
            BessCharging        = _bessCharging,
            VbattV              = _vbattV,
            IbattA              = _ibattA,
            PbattW              = _pbattW,

            NadirHz             = State.NadirHz,
            RocofWindowHzPerSec = RocofWindow(),
            GustPu              = Config.DcSource.Source is DcSource.WindNativeDc && _pdcInW > 0d
                                    ? _pDcSourceW / Math.Max(1.0, _pdcInW) : 0d,
            CyclesAvoided       = State.CyclesAvoided,
            VarHeadroomKvar     = (State.State == OperationalState.Online)
                                    ? Math.Max(0d, Config.GenHead.RatedMva * 1e6 - Math.Sqrt(_peW * _peW + _qVar * _qVar)) / 1e3
                                    : 0d,
            ServicesStacked     = ServicesStacked(),

            Aux = _aux,
        };
    }

    /// <summary>
    /// All ring entries are absolute values, so starting from 0 yields the largest RoCoF magnitude
    /// held in the window.
    /// </summary>
    private double RocofWindow()
    {
        double m = 0;
        foreach (var v in State.RocofRing) if (v > m) m = v;
        return m;
    }

    /// <summary>
    /// Runs only while Online, so the nadir and the RoCoF ring ignore run-up and synchronising
    /// frequencies.
    /// </summary>
    private void UpdateKpis(double dtSec)
    {
        if (State.State == OperationalState.Online)
        {
            // The nadir only ever falls here; it is reseeded at construction and by the online
            // launch presets.
            State.NadirHz = Math.Min(State.NadirHz, State.FreqHz);
            // Post-increment with modulo overwrites the oldest slot, keeping the ring a rolling
            // window of recent online RoCoF magnitudes.
            State.RocofRing[State.RocofRingIdx++ % State.RocofRing.Length] = Math.Abs(State.RocofHzPerSec);

            if (Config.DcSource.Source == DcSource.Bess && Config.Bess.HasSmoothing && Config.Bess.CapacityKwh > 0)
            {
                // Battery throughput divided by capacity: watts times hours over 1000 gives kWh,
                // e.g. 500 kW for one hour on a 1 000 kWh pack adds 0.5.
                State.CyclesAvoided += Math.Abs(_pbattW) * (dtSec / 3600.0) / 1000.0 / Config.Bess.CapacityKwh;
            }
        }
    }

    /// <summary>
    /// Builds a new array on every call, choosing the services list from the configured DC source.
    /// </summary>
    private string[] ServicesStacked() => Config.DcSource.Source switch
    {
        DcSource.WindNativeDc   => new[] { "Inertia", "FFR", "Gust-damp", "Ride-through" },
        DcSource.SolarNativeDc  => new[] { "Inertia", "VAR", "Ramp-smooth", "Inverter-bypass" },
        DcSource.Bess           => new[] { "Inertia", "FFR", "Capacity", "Black-start" },
        DcSource.RectifiedAc    => new[] { "Inertia", "SCR-strength", "Black-start", "Harmonic-clean" },
        _                       => new[] { "Inertia" },
    };

    /// <summary>
    /// Nominal AC voltage is line-to-line for multi-phase topologies and phase-to-ground for
    /// single-phase, matching the readings the voltage protection compares it with.
    /// </summary>
    private double EffectiveNameplateW => Config.EffectiveNameplateMw * 1e6;
    private double NominalAcVoltage => Config.AcTopology.PhaseCount > 1 ? Config.AcTopology.PhaseToPhaseV : Config.AcTopology.PhaseToGroundV;

    /// <summary>
    /// Example: 1500 rpm is 1500 × 2π / 60 = 157.08 rad/s.
    /// </summary>
    private static double RpmToRad(double rpm) => rpm * TwoPi / 60.0;
    private static double RadToRpm(double rad) => rad * 60.0 / TwoPi;

    private static double Wrap180(double deg)
    {
        // The C# remainder keeps the sign of its input, so both corrections are needed: 190
        // becomes -170, -370 becomes -10, and 180 stays 180.
        deg %= 360.0;
        if (deg > 180.0) deg -= 360.0;
        if (deg < -180.0) deg += 360.0;
        return deg;
    }

    private void ComputeExport(double dt)
    {
        double nameplateW   = EffectiveNameplateW;
        // Manual uses the MW power target, otherwise the load percent of nameplate; either is then
        // capped to 0..nameplate.
        double targetW      = State.OperationMode == "Manual"
                              ? State.PowerTargetMw * 1e6
                              : Config.EffectiveNameplateMw * State.LoadPercent / 100.0 * 1e6;
        targetW = Math.Clamp(targetW, 0, nameplateW);

        // Example: derate at 120 and trip at 130 degC give a band of -10; a stator at 125 degC
        // overshoots by 5, so the factor is 1 + 0.4 × 5 / -10 = 0.8, reaching the 0.6 floor at the
        // trip temperature.
        _deRateFactor = 1.0;
        double deRateBand = Config.Protection.StatorDerateC - Config.Protection.StatorTripC;  // negative
        double overshoot  = State.StatorTempC - Config.Protection.StatorDerateC;
        if (deRateBand < 0 && overshoot > 0)
        {
            _deRateFactor = Math.Clamp(1.0 + 0.4 * overshoot / deRateBand, 0.6, 1.0);
        }

        // Online, droop and synthetic inertia add to the target. Example: 100 MW nameplate, 0.5 Hz
        // droop and lean-in 1 give a coefficient of 0.5, so 49.9 Hz adds 20 MW; with H = 5 s, 100
        // MVA and 50 Hz, a RoCoF of -0.5 Hz/s adds another 10 MW.
        if (State.State == OperationalState.Online)
        {
            double f0   = Config.AcTopology.GridNominalHz;
            double ratedVA = Config.GenHead.RatedMva * 1e6;
            double leanIn = Math.Max(0.1, Config.AcTopology.LeanIn);
            double coef   = Math.Max(0.01, Config.AcTopology.DroopHz / leanIn);
            double fStep  = -(nameplateW / coef) * (GridFrequencyHz - f0);
            double inertiaStep = -((2.0 * Config.GenHead.InertiaConstantHSec * ratedVA / f0) * _gridRocof) * leanIn;
            // The derating factor scales only the upper bound, so a hot stator limits export
            // without changing the target.
            double allowed = Math.Clamp(targetW + fStep + inertiaStep, 0, nameplateW * _deRateFactor);
            // The step limit scales with the sub-step, e.g. 0.5 pu/s on 100 MW over 1/60 s allows
            // about 0.83 MW of change; ExportPowerW carries the limited value into the next
            // sub-step.
            double rateLimitW  = Config.DcDrive.CurrentRiseRatePuPerSec * nameplateW * dt;
            _peW = SimMath.RateLimit(State.ExportPowerW, allowed, rateLimitW);
            State.ExportPowerW = _peW;

            // Reactive room left in the capability circle, e.g. 100 MVA at 80 MW leaves 60 Mvar.
            double qLimit = Math.Sqrt(Math.Max(0, ratedVA * ratedVA - _peW * _peW));
            if (State.QMode == "Manual")
            {
                _qVar = Math.Clamp(State.QSetpointMvar * 1e6, -qLimit, qLimit);
                _pf   = _peW > 0 ? _peW / Math.Sqrt(_peW * _peW + _qVar * _qVar) : 1.0;
            }
            else
            {
                // In Auto the power factor wanders between 0.97 and 0.99 each sub-step and Q
                // follows it lagging, e.g. 0.98 at 80 MW gives about 16.2 Mvar.
                _pf = 0.97 + _rng.NextDouble() * 0.02;
                _qVar = Math.Clamp(_peW * Math.Tan(Math.Acos(Math.Clamp(_pf, 0.01, 1.0))), -qLimit, qLimit);
            }

            _genLoadFrac = nameplateW > 0 ? _peW / nameplateW : 0.0;
        }
        else
        {
            // Zeroing ExportPowerW means any later return to Online ramps export up from nothing.
            _peW        = 0;
            _qVar       = 0;
            _pf         = 1.0;
            _genLoadFrac = 0;
            State.ExportPowerW = 0;
        }
    }

    private void StepDriveAndShaft(double dt, double stateElapsed)
    {
        double gearbox    = Config.Gearbox.ShaftToGenRatio;
        double syncRpm    = Config.SynchronousShaftRpm;
        var    drive      = Config.DcDrive;
        double jShaftMin  = Math.Max(1.0, Config.ShaftReferredInertiaKgM2);
        // The run-up rate is the slower of the drive and shaft limits.
        double accelLimit = Math.Min(drive.MaxAccelRpmPerSec, Config.Shaft.RunupAccelRpmPerSec);
                                           // never exceed what the shaft mechanics allow, so the
                                           // torque loop respects the run-up profile

        State.BrakeEngaged = State.ShaftRpm > Config.Protection.BrakeApplyFraction * syncRpm
                             || (State.BrakeEngaged && State.ShaftRpm > syncRpm);

        // The brake flag set just above has hysteresis: with an apply fraction of 1.05 and 1500
        // rpm synchronous it engages above 1575 rpm and stays on until the shaft drops back to
        // 1500 rpm.
        switch (State.State)
        {
            // Example: a 30 rpm/s limit moves the reference by 0.5 rpm per 1/60 s sub-step; the
            // ramp runs down at the decel limit if the reference is ever above synchronous.
            case OperationalState.SpinningUp:
            case OperationalState.Synchronising:
                // Rate-limited to the mechanical accel limit, not the instant first-order
                // lag toward refRpm, so the run-up READS like a physical spin-up.
                double stepUp = accelLimit * dt;
                double stepDn = drive.MaxDecelRpmPerSec * dt;
                State.SpeedRefRpm = SimMath.RateLimit(State.SpeedRefRpm, syncRpm, syncRpm >= State.SpeedRefRpm ? stepUp : stepDn);
                double refRpm = State.SpeedRefRpm;

                // OM 3.6: AutoSync pulls the phase angle difference toward zero by
                // feeding it back through the speed reference with a small slew gain.
                if (State.State == OperationalState.Synchronising
                    && State.AutoSyncArmed
                    && Math.Abs(State.DeltaFreqHz) < Config.Protection.SyncDeltaFreqHz)
                {
                    // Example: a +20 degree phase lowers the reference by 0.4 rpm so the slip
                    // slowly pulls the angle back; DeltaFreqHz here is from the previous
                    // sub-step's UpdateSyncLock.
                    refRpm -= State.PhaseAngleDeg * 0.02;   // ~favour-the-phase
                }

                // No electrical load is applied before Main AC closes, so the speed loop only
                // fights windage and any brake torque.
                StepSwing(dt, jShaftMin, refRpm, genLoadW: 0, driveOff: false);
                break;

            // Online the shaft is locked to the grid: 120 f / poles times the gearbox ratio, e.g.
            // 50 Hz and 4 poles at ratio 1 give 1500 rpm, so a grid frequency change moves the
            // shaft instantly.
            case OperationalState.Online:
                double genHz = GridFrequencyHz;
                State.ShaftRpm     = 120.0 * genHz / Config.GenHead.Poles * gearbox;
                State.SpeedRefRpm  = syncRpm;
                double omegaOn     = RpmToRad(State.ShaftRpm);
                // Windage torque grows with ω, so its power is the coefficient times ω squared;
                // drive power is export through the gearbox efficiency (floored at 0.5) plus that
                // windage.
                double windageOn   = drive.WindageCoeffNmPerRadPerSec * omegaOn * omegaOn;
                _pMechW            = _peW / Math.Max(0.5, Config.Gearbox.Efficiency) + windageOn;
                State.DriveTorqueNm= omegaOn > 1e-3 ? _pMechW / omegaOn : 0;
                break;

            // Coasting below 0.1 rpm snaps to exactly zero so the shaft never creeps.
            default: // Stopped / Tripped: shaft coasts down on its own
                State.SpeedRefRpm = 0;
                State.DriveTorqueNm = 0;
                if (State.ShaftRpm > 0.1)
                {
                    StepSwing(dt, jShaftMin, 0, genLoadW: 0, driveOff: true);
                }
                else
                {
                    State.ShaftRpm = 0;
                }

                _pMechW = 0;
                break;
        }

        // Example: 1450 rpm against 1500 rpm gives 0.967; the 1.2 ceiling still lets overspeed
        // show.
        _activeFrac = Math.Clamp(State.ShaftRpm / Math.Max(1.0, syncRpm), 0, 1.2);
    }

    /// <summary>
    /// Explicit-Euler swing integration of <c>J * dω/dt = T_drive − T_windage − T_load − T_brake</c>
    /// (SPEC §6).
    /// </summary>
    private void StepSwing(double dt, double jShaft, double refRpm, double genLoadW, bool driveOff)
    {
        // Each call integrates one explicit Euler step; the caller's sub-stepping keeps dt small
        // enough for the speed loop and brake.
        var drive = Config.DcDrive;
        double omega   = RpmToRad(State.ShaftRpm);
        // Windage torque is linear in ω here, the torque form of the ω-squared power used in the
        // Online branch.
        double windage = drive.WindageCoeffNmPerRadPerSec * omega;

        double requested;
        if (driveOff)
        {
            // With the drive off only windage, any load and the brake act on the shaft.
            requested = 0;  // drive body coasts down only through drag load + friction
        }
        else
        {
            // Speed loop: regulate the gearbox output shaft speed to refRpm.
            double desired = drive.SpeedLoopGainNmPerRpm * (refRpm - State.ShaftRpm)
                             + windage
                             + (omega > 1e-3 ? genLoadW / omega : 0);
            // Torque is clamped to the drive's speed-dependent ceiling; without regeneration the
            // floor is 0, so the drive can push but never brake.
            double ceiling = drive.TorqueCeilingAt(State.ShaftRpm);
            double floor   = drive.RegenCapable ? -ceiling : 0;
            requested = Math.Clamp(desired, floor, ceiling);

            // Bounded by the regenerative DC drive's current-rise rate limit.
            double riseStep = drive.CurrentRiseRatePuPerSec * drive.RatedTorqueNm * dt;
            // Example: 100 kNm rated and 0.5 pu/s allow about 833 Nm of change per 1/60 s
            // sub-step, so large speed errors ramp torque rather than stepping it.
            requested = SimMath.RateLimit(State.DriveTorqueNm, requested, riseStep);
        }

        State.DriveTorqueNm = requested;
        double tLoad    = omega > 1e-3 ? genLoadW / omega : 0;                  // at the shaft
        // Brake torque is proportional to speed, reaching six times rated torque at synchronous
        // speed.
        double tBrake   = State.BrakeEngaged ? 6.0 * drive.RatedTorqueNm * Math.Max(0, omega)
                                                    / Math.Max(1.0, RpmToRad(Config.SynchronousShaftRpm)) : 0;

        double alpha = (requested - windage - tLoad - tBrake) / jShaft;
        // The floor at zero keeps the brake or a negative drive torque from turning the shaft
        // backwards.
        omega = Math.Max(0, omega + alpha * dt);
        State.ShaftRpm = RadToRpm(omega);

        // Reported mechanical power is never negative, so regeneration does not reduce the DC load
        // downstream.
        _pMechW = Math.Max(0, requested * omega);  // mechanical power in W
    }

    private void StepFieldFlux(double dt)
    {
        double target;
        // The field target is zero until Synchronising, so the generator shows no voltage or
        // frequency during run-up.
        if (State.State is OperationalState.Stopped or OperationalState.SpinningUp or OperationalState.Tripped)
        {
            target = 0;
        }
        else if (State.ExcitationMode == "Manual")
        {
            // Manual excitation maps the percent to per-unit, e.g. 80 % is 0.8 pu, capped at the
            // exciter ceiling.
            target = Math.Clamp(State.ExcitationPct / 100.0, 0, Config.GenHead.ExciterCeilingPu);
        }
        else
        {
            double setPu = 1.0;
            if (State.AvrMode == "Manual" && NominalAcVoltage > 0)
            {
                // Example: an 11 000 V nominal and an 11 550 V manual AVR setpoint give 1.05 pu;
                // an Offset of +220 V adds 0.02 for 1.07 pu.
                setPu = State.AvrSetpointV / NominalAcVoltage;
            }

            if (State.VoltageControlMode == "Offset" && NominalAcVoltage > 0)
            {
                setPu += State.VoltageOffsetV / NominalAcVoltage;
            }

            target = Math.Clamp(setPu, 0, Config.GenHead.ExciterCeilingPu);
        }

        // Field (exciter + rotor time constants) builds slowly (SPEC §6.1) but bleeds
        // off faster once the field is forced to zero.
        double lagTa  = target > State.FieldFluxPu
                        ? Math.Max(Config.GenHead.AvrTimeConstantTaSec, 2.5)
                        : Config.GenHead.AvrTimeConstantTaSec;
        // A rising field uses a time constant of at least 2.5 s, while a falling one uses the bare
        // AVR constant, so the field collapses faster than it builds.
        State.FieldFluxPu = SimMath.FirstOrderLag(State.FieldFluxPu, target, lagTa, dt);
    }

    private void ComputeFrequencyAndPhase(double dt)
    {
        double gearbox = Config.Gearbox.ShaftToGenRatio;
        double omegaGen = State.ShaftRpm / gearbox;
        // The shaft speed divided by the ratio is the gen-head speed in rpm, and times poles over
        // 120 gives Hz, e.g. 1500 rpm with 4 poles is 50 Hz.
        _genHz = State.FieldFluxPu > 0.05 ? omegaGen * Config.GenHead.Poles / 120.0 : 0.0;

        if (State.State == OperationalState.Online)
        {
            State.FreqHz             = GridFrequencyHz;
            State.RocofHzPerSec      = _gridRocof;
            // Online the phase angle only wanders with load, from -2 degrees at no load to +2 at
            // full load.
            State.PhaseAngleDeg      = (_genLoadFrac - 0.5) * 4.0;  // small synchroscope idle wander
            return;
        }

        if (State.State == OperationalState.Synchronising && State.FieldFluxPu > 0.05)
        {
            // OM 3.5: deltaf = f_gen - f_grid; phase drifts at deltaphi/sec where deltaphi = deltaf * 360°
            State.FreqHz         = _genHz;
            State.RocofHzPerSec  = 0;
            // Example: 50.1 Hz against 50.0 Hz slips 36 degrees per second, 0.6 degrees per 1/60 s
            // sub-step, wrapped into -180..180.
            double phaseStepDeg  = 360.0 * (_genHz - GridFrequencyHz) * dt;
            State.PhaseAngleDeg  = Wrap180(State.PhaseAngleDeg + phaseStepDeg);
            return;
        }

        // In any other case frequency follows the shaft (0 without field) and the phase resets, so
        // the next Synchronising starts from 0 degrees.
        State.FreqHz         = _genHz;        // collapsing / shutting down
        State.RocofHzPerSec  = 0;
        State.PhaseAngleDeg  = 0;
    }

    private void ComputePowerFlows(double dt)
    {
        // The drive efficiency is floored at 0.5; e.g. 10 MW of mechanical power at 0.95 puts
        // about 10.53 MW on the DC bus.
        double eff = Math.Max(0.5, Config.DcDrive.Efficiency);
        bool   shaftLive = State.State is not OperationalState.Stopped && State.State is not OperationalState.Tripped;
        double pDcLoadW = shaftLive ? _pMechW / eff : 0;  // what the DC source / BESS sees on the DC bus
        // The source must be computed before the battery, because StepBess balances the source
        // output against this load.
        DcSourcePower(pDcLoadW);
        StepBess(dt, pDcLoadW);

        double stringV = Config.DcSource.StringVoltageV;
        // The bus sits at battery voltage when a smoothing battery reports one, otherwise at
        // string voltage, with a ripple of 0.5 % to 1.5 % below that; it reads 0 with Main DC
        // open.
        _vdcBusV = State.MainDcClosed
            ? (Config.Bess.HasSmoothing && _vbattV > 0 ? _vbattV : stringV) * (0.985 + _rng.NextDouble() * 0.010)
            : 0;
        _vdcInV = _vdcBusV;

        // Example: 10.53 MW of drive load plus 50 kW of aux load at 1 000 V gives about 10 580 A
        // on the bus.
        double auxDcW = State.MainDcClosed ? _auxLoadKw * 1000.0 : 0.0;
        _pdcInW = shaftLive ? pDcLoadW : 0;
        _idcInA = _vdcBusV > 0 ? (_pdcInW + auxDcW) / _vdcBusV : 0;
    }

    private void DcSourcePower(double pLoadW)
    {
        var ds = Config.DcSource;
        // Solar readouts are cleared every sub-step, then only the solar branch fills them in.
        _psolW = _vsolV = _isolA = _irr = _elev = 0;
        _cloudPct = ds.CloudCoverPct;
        switch (ds.Source)
        {
            case DcSource.WindNativeDc:
                // Wind output follows the DC demand with up to ±5 % random modulation.
                _pDcSourceW = pLoadW * (1.0 + (_rng.NextDouble() - 0.5) * 0.10);  // gust modulated
                break;
            case DcSource.SolarNativeDc:
                _elev = SimMath.SolarElevationDeg(ds.LatitudeDeg, ds.LongitudeDeg, _nowUtc);
                _irr  = SimMath.IrradianceWm2(_elev, ds.CloudCoverPct);
                double nameplateW = EffectiveNameplateW;
                // Solar output ignores the load: 600 W/m² on 100 MW gives 60 MW, and because the
                // noise is applied after the nameplate cap it can read up to 3 % over nameplate.
                _psolW      = Math.Min(nameplateW, nameplateW * (_irr / 1000.0)) * (0.97 + _rng.NextDouble() * 0.06);
                _pDcSourceW = _psolW;
                _vsolV      = _psolW > 5 ? ds.StringVoltageV * 0.85 : 0;
                _isolA      = _vsolV > 0 ? _psolW / _vsolV : 0;
                break;
            case DcSource.RectifiedAc:
                _pDcSourceW = pLoadW * (1.0 + (_rng.NextDouble() - 0.5) * 0.04);
                break;
            case DcSource.Bess:
                // With a BESS as the source, the whole DC load becomes a battery discharge in
                // StepBess.
                _pDcSourceW = 0;  // treated by StepBess; a BESS has no Pdc_in
                break;
            default:
                _pDcSourceW = pLoadW;
                break;
        }
    }

    private void StepBess(double dt, double pLoadW)
    {
        // All battery readouts start at 0, so a unit without smoothing reports none.
        _vbattV = _ibattA = _pbattW = _storedKwh = 0;
        _bessCharging = false;
        if (!Config.Bess.HasSmoothing)
        {
            return;
        }

        double nominalV = Config.DcSource.StringVoltageV;
        // Battery voltage follows state of charge between 85 % and 105 % of string voltage, and is
        // computed even while Stopped.
        _vbattV    = SimMath.BatteryVoltage(State.SoCPct, nominalV * 0.85, nominalV * 1.05);
        _storedKwh = Config.Bess.CapacityKwh * State.SoCPct / 100.0;

        // While Stopped nothing flows; a Tripped unit still exchanges energy, with zero load
        // because the shaft is not live.
        if (State.State == OperationalState.Stopped)
        {
            return;
        }

        var bess = Config.Bess;
        // Example: a BESS source with a 2 MW load gives -2 MW, while a solar surplus gives a
        // positive charging power.
        double pBatt = _pDcSourceW - pLoadW;              // + charging surplus / - discharging deficit
        if (pBatt > 0 && State.SoCPct >= 100) pBatt = 0;  // can't overcharge
        // No charging at 100 % and no discharging at or below 5 %, matching the SoC clamp further
        // down.
        if (pBatt < 0 && State.SoCPct <= 5)   pBatt = 0;  // floor  -  undervoltage protection

        // Power limited by the C-rate.
        double battMaxW = bess.MaxCRate * bess.CapacityKwh * 1000.0;
        // Example: 0.5 C on 4 000 kWh caps battery power at 2 MW in either direction.
        pBatt = Math.Clamp(pBatt, -battMaxW, battMaxW);

        // The square root splits round-trip losses evenly, e.g. 0.9 round trip gives 0.9487 each
        // way.
        double battEff  = Math.Sqrt(Math.Clamp(bess.RoundTripEfficiency, 0.5, 1.0));
        // Watts over 1000 times hours gives kWh, the same unit as CapacityKwh; e.g. -2 MW for 1/60
        // s at 0.9487 removes about 0.00976 kWh.
        double deltaWh  = (pBatt > 0 ? pBatt * battEff : pBatt / battEff) / 1000.0 * (dt / 3600.0);
        double deltaSoc = deltaWh / Math.Max(1e-6, bess.CapacityKwh) * 100.0;
        State.SoCPct    = Math.Clamp(State.SoCPct + deltaSoc, 5.0, 100.0);
        _storedKwh      = bess.CapacityKwh * State.SoCPct / 100.0;

        _ibattA       = _vbattV > 0 ? -pBatt / _vbattV : 0;  // + charging current, - discharging
        // Power is reported as a magnitude, with its direction carried by _bessCharging.
        _pbattW       = Math.Abs(pBatt);
        _bessCharging = pBatt > 0;
    }

    private void ComputeAcOutputs()
    {
        var ac = Config.AcTopology;
        // Clearing first means states other than Online and Synchronising read zero voltage and
        // current.
        _vacV = _iacA = _vacLLV = _vacPNV = _iacL1 = _iacL2 = _iacL3 = 0;
        _vRectLL = _iRect1 = _iRect2 = _iRect3 = 0;

        // The phase imbalance pattern changes every 300 s of simulated time and is otherwise
        // re-derived from the same bucket each sub-step.
        long bucket = (long)(_clockSec / 300.0);
        double PhaseOffset(long k) => (SimMath.StableRandom(bucket * 31337L + k) - 0.5) * 0.10;
        double o1 = PhaseOffset(1), o2 = PhaseOffset(2), o3 = PhaseOffset(3);
        // Subtracting the mean makes the three offsets sum to zero, e.g. 0.03, -0.01 and 0.01 give
        // factors 1.02, 0.98 and 1.00, so imbalance never shifts the average current.
        double mean = (o1 + o2 + o3) / 3.0;

        bool online = State.State == OperationalState.Online;
        bool syncing = State.State == OperationalState.Synchronising;
        // The manual AVR setpoint scales the online voltage within 0.9..1.1 pu; in Auto it has no
        // effect.
        double avrSetPu = State.AvrMode == "Manual" && NominalAcVoltage > 0
                          ? Math.Clamp(State.AvrSetpointV / NominalAcVoltage, 0.9, 1.1) : 1.0;

        if (ac.PhaseCount == 1)
        {
            double nominalV = ac.PhaseToGroundV;
            if (online) _vacV = nominalV * GridVoltagePu * avrSetPu * (0.996 + _rng.NextDouble() * 0.008);
            else if (syncing) _vacV = nominalV * State.FieldFluxPu;
            // Single-phase current is P / (V × pf); the single-phase voltage noise is ±0.4 %.
            _iacA = online && _vacV > 0 && _pf > 0 ? _peW / (_vacV * _pf) : 0;
        }
        else
        {
            double nominalVll = ac.PhaseToPhaseV;
            // While synchronising the voltage builds with field flux, which UpdateSyncLock
            // compares with nominal.
            if (online) _vacLLV = nominalVll * GridVoltagePu * avrSetPu * (0.998 + _rng.NextDouble() * 0.004);
            else if (syncing) _vacLLV = nominalVll * State.FieldFluxPu;
            _vacPNV = _vacLLV / SimMath.Sqrt3;

            if (online)
            {
                // Example: 100 MW at 11 kV and 0.98 pf gives 100e6 / (1.732 × 11 000 × 0.98) ≈ 5
                // 356 A per phase before imbalance and noise.
                double iMean = _vacLLV > 0 && _pf > 0 ? _peW / (SimMath.Sqrt3 * _vacLLV * _pf) : 0;
                _iacL1 = iMean * (1.0 + o1 - mean) * (0.998 + _rng.NextDouble() * 0.004);
                _iacL2 = iMean * (1.0 + o2 - mean) * (0.998 + _rng.NextDouble() * 0.004);
                _iacL3 = iMean * (1.0 + o3 - mean) * (0.998 + _rng.NextDouble() * 0.004);
            }
        }

        if (Config.DcSource.Source == DcSource.RectifiedAc && State.State is not OperationalState.Stopped and not OperationalState.Tripped)
        {
            _vRectLL = Config.DcSource.UpstreamVoltageV;
            // Rectifier currents come from the DC source power over the upstream line voltage,
            // reusing the generator's power factor, which is 1.0 outside Online.
            double iMean = _pf > 0 ? _pDcSourceW / (SimMath.Sqrt3 * _vRectLL * _pf) : 0;
            _iRect1 = iMean * (1.0 + o1 - mean) * (0.998 + _rng.NextDouble() * 0.004);
            _iRect2 = iMean * (1.0 + o2 - mean) * (0.998 + _rng.NextDouble() * 0.004);
            _iRect3 = iMean * (1.0 + o3 - mean) * (0.998 + _rng.NextDouble() * 0.004);
        }
    }

    // ---- OM 2.0 auxiliary controls (pumps / fans / heaters / gearbox circuits) ----

    // Which pumps are actually delivering flow. Nothing runs without a live aux bus;
    // 'On' runs, 'Off' stops, and 'Auto' runs while the shaft is being driven
    // (SpinningUp / Synchronising / Online).
    private bool PumpRuns(string key)
    {
        // A dead aux bus stops every pump whatever its selector; Off is passed as the fallback
        // selector value.
        if (!AuxBusEnergised) return false;
        string sel = State.AncillarySel(key, "Off");
        if (sel == "On") return true;
        if (sel == "Off") return false;
        // Auto and any unrecognised selector value run only while the shaft is driven.
        return State.State is OperationalState.SpinningUp or OperationalState.Synchronising or OperationalState.Online;
    }

    /// <summary>
    /// Either Main DC or Aux AC alone energises the aux bus.
    /// </summary>
    private bool AuxBusEnergised => State.MainDcClosed || State.AuxAcClosed;
    private void ComputePumpFractions()
    {
        // Each pair gives 0, 0.5 or 1.0 of full flow, e.g. one of two oil pumps gives 0.5.
        _oilPumpFrac  = (PumpRuns("a2-op1") ? 0.5 : 0) + (PumpRuns("a2-op2") ? 0.5 : 0);     // duty / assist pair
        _coolPumpFrac = (PumpRuns("a3-cpA") ? 0.5 : 0) + (PumpRuns("a3-cpB") ? 0.5 : 0);     // one serves T2G, one T4
        _dcFanFrac    = (PumpRuns("b2-fanA") ? 0.5 : 0) + (PumpRuns("b2-fanB") ? 0.5 : 0);   // Driveunit HVAC fans pair
        _gboxOilFrac  = PumpRuns("a4-gop") ? 1 : 0;
        _gboxCoolFrac = PumpRuns("a4-gcp") ? 1 : 0;
    }

    // Oil heater runs with oil circulating, when switched On (or on Auto while the
    // shaft is nearly still), and only while the oil is below the heated target.
    private bool OilHeaterActive => AuxBusEnergised
        && _oilPumpFrac > 0
        && (State.AncillarySel("a2-ohtr", "Off") == "On"
            || (State.AncillarySel("a2-ohtr", "Off") == "Auto" && _activeFrac < 0.1))
        && State.OilTempC < Config.Lube.OilHeatedTargetC;

    // Machine heaters: they run where the selector allows (On, or Auto while the
    // shaft is nearly still). The AC stator heater and the DC stator heater each have
    // their own selector; the genset heater runs with either.
    private bool AcStatorHeaterActive => AuxBusEnergised
                                        && HeaterSel("a1-acstator")
                                        && State.StatorTempC < CoolingWaterInletC + 12.0;
    /// <summary>
    /// The DC stator heater holds the DC bus about 8 degC above ambient, switching off above that.
    /// </summary>
    private bool DcStatorHeaterActive => AuxBusEnergised
                                        && HeaterSel("a1-dcstator")
                                        && State.DcBusTempC < AmbientAirTempC + 8.0;
    /// <summary>
    /// The genset heater has no selector of its own: it follows either stator heater selector and
    /// cuts out once the stator reaches 40 degC.
    /// </summary>
    private bool GenHeaterActive => AuxBusEnergised
                                   && State.StatorTempC < 40.0
                                   && (HeaterSel("a1-acstator") || HeaterSel("a1-dcstator"));
    /// <summary>
    /// The gearbox heater has no selector: it runs only with the gearbox oil pump on, the box below
    /// the heated target and the shaft nearly still.
    /// </summary>
    private bool GearboxHeaterActive => AuxBusEnergised
                                       && _gboxOilFrac > 0
                                       && State.GearboxOilTempC < Config.Lube.OilHeatedTargetC
                                       && _activeFrac < 0.1;

    /// <summary>
    /// Auto heaters run below 20 % of synchronous speed, a looser threshold than the 10 % used by
    /// the oil and gearbox heaters.
    /// </summary>
    private bool HeaterSel(string key)
    {
        string sel = State.AncillarySel(key, "Off");
        return sel == "On" || (sel == "Auto" && _activeFrac < 0.2);
    }

    // Aux AC (aux-service voltage inverter) = the sum of the running machines' own
    // demand + heaters; an overload is logged once when it starts.
    private void StepAuxInverter()
    {
        // Fixed per-machine demands, e.g. both oil pumps, both coolant pumps and both DC fans
        // running give 11 + 15 + 6 = 32 kW before heaters.
        double machineKw =
            (PumpRuns("a2-op1") ? 5.5 : 0) + (PumpRuns("a2-op2") ? 5.5 : 0)
          + (PumpRuns("a3-cpA") ? 7.5 : 0) + (PumpRuns("a3-cpB") ? 7.5 : 0)
          + (PumpRuns("b2-fanA") ? 3.0 : 0) + (PumpRuns("b2-fanB") ? 3.0 : 0)
          + (PumpRuns("a1-fan1") ? 5.5 : 0) + (PumpRuns("a1-fan2") ? 5.5 : 0)
          + (PumpRuns("a1-dcfan") ? 3.0 : 0)
          + (PumpRuns("a4-gop") ? 4.0 : 0) + (PumpRuns("a4-gcp") ? 4.0 : 0);
        var h = Config.Heaters;
        _auxHeaterKw = (OilHeaterActive ? h.OilHeaterKw : 0)
                     + (AcStatorHeaterActive ? h.AcStatorHeaterKw : 0)
                     + (DcStatorHeaterActive ? h.DcStatorHeaterKw : 0)
                     + (GenHeaterActive ? h.GenHeaterKw : 0)
                     + (GearboxHeaterActive ? h.GearboxHeaterKw : 0);
        // A dead aux bus reports zero load even if selectors are On.
        _auxLoadKw = AuxBusEnergised ? machineKw + _auxHeaterKw : 0;
        _auxLive = AuxBusEnergised;
        bool was = _auxOverload;
        // Example: a 100 kW inverter with a 1.1 pu overload limit flags above 110 kW; the warning
        // is logged only when the overload begins, not every sub-step.
        _auxOverload = _auxLive && _auxLoadKw > Config.AuxInverter.RatedPowerKw * Config.AuxInverter.OverloadPu;
        if (_auxOverload && !was)
            Log(EventSeverity.Warn, "AUX", $"Aux inverter overload  -  {_auxLoadKw:F0} kW demanded > {Config.AuxInverter.RatedPowerKw:F0} kW rating. Shed load.");
    }

    private void StepThermal(double dt)
    {
        // Pump fractions and aux demand are refreshed first because the heater flags and the
        // thermal targets below depend on them.
        ComputePumpFractions();
        StepAuxInverter();
        double ambient   = AmbientAirTempC;
        double cwInletC  = CoolingWaterInletC;
        var    genHead   = Config.GenHead;
        bool   stopped   = State.State == OperationalState.Stopped;
        // The two flags differ: a Stopped stator without heater cools to water inlet, while
        // Tripped still uses the heat-rise target.
        bool   idle      = stopped || State.State == OperationalState.Tripped;

        // Stator rises with field and load above the cooling-water inlet; losing the
        // coolant pumps worsens the rise.
        bool fieldOn  = State.FieldFluxPu > 0.05;
        // Example: a 60 degC rated rise with the field on at 80 % load gives 60 × (0.12 + 0.64) =
        // 45.6 degC, or about 82 degC with no coolant pump.
        double heatRise    = genHead.StatorRiseAtRatedC * ((fieldOn ? 0.12 : 0.0) + _genLoadFrac * _genLoadFrac)
                                                        * (_coolPumpFrac > 0 ? 1.0 : 1.8);
        if (AcStatorHeaterActive) heatRise += 8.0;            // stator heater holds it off the frost
        double statorTarget = (stopped && !AcStatorHeaterActive) ? cwInletC : cwInletC + heatRise;
        // Every temperature here relaxes toward its target through a first-order lag, so a step in
        // load shows up over the time constant rather than at once.
        State.StatorTempC = SimMath.FirstOrderLag(State.StatorTempC, statorTarget, genHead.StatorThermalTimeConstantSec, dt);

        // Closed coolant loop; no pump = no forced circulation.
        double coolantTarget = (stopped || State.State == OperationalState.Tripped)
                               ? cwInletC
                               : cwInletC + 18.0 * _genLoadFrac + (_coolPumpFrac > 0 ? 0 : 9.0);
        // Example: 50 % load with coolant flowing targets 9 degC above inlet, and losing both
        // coolant pumps adds another 9 degC.
        State.CoolantTempC = SimMath.FirstOrderLag(State.CoolantTempC, coolantTarget, 90.0, dt);

        // Lube oil: at rest the sump is either held up by the oil heater or drifts to
        // ambient; running, it rises with load and speed, faster with no oil pump.
        var lube = Config.Lube;
        double oilPumpPower = _oilPumpFrac > 0 ? 1.0 : 2.0;
        double oilTarget;
        double oilTauSec;
        // At rest or nearly still, the oil follows the heater or ambient; running, it follows load
        // and speed.
        if (idle || _activeFrac < 0.1)
        {
            if (OilHeaterActive)
            {
                // Warm-up  -  the heater drives the sump toward the heated target,
                // capped at what the heater can hold against the sump's heat loss.
                double sumpCp   = Math.Max(1.0, lube.OilSumpLitres * lube.OilDensityKgPerL * lube.OilSpecificHeatJPerKgK);
                double uArea    = Math.Max(1.0, lube.OilHeatLossWPerK);
                double heaterPw = Config.Heaters.OilHeaterKw * 1000.0;
                // The heater can only hold its power over the loss coefficient above ambient, e.g.
                // 20 kW at 500 W/K caps the rise at 40 degC; the time constant is sump heat
                // capacity over that coefficient, e.g. 1000 L × 0.87 kg/L × 1900 J/kgK / 500 W/K ≈
                // 3 300 s.
                oilTarget = Math.Min(lube.OilHeatedTargetC, ambient + heaterPw / uArea);
                oilTauSec = sumpCp / uArea;
            }
            else
            {
                // No heater  -  oil drifts to ambient over the OM 3.3 timescale.
                oilTarget = ambient;
                oilTauSec = lube.OilWarmupTauSec;
            }
        }
        else
        {
            // Example: 50 % load at full speed targets 18 + 9 + 10 = 37 degC above ambient,
            // doubled with no oil pump running.
            oilTarget = ambient + (18.0 + _genLoadFrac * 18.0 + _activeFrac * 10.0) * oilPumpPower;
            oilTauSec = 120.0;
        }
        State.OilTempC = SimMath.FirstOrderLag(State.OilTempC, oilTarget, oilTauSec, dt);

        double dcFanPower = _dcFanFrac > 0 ? 1.0 : 1.7;
        // Running, the DC bus rises 20 degC plus 15 degC at full load above ambient, 1.7 times
        // that without the DC fans.
        double dcBusTarget = idle
                              ? ambient + (DcStatorHeaterActive ? 6.0 : 0)
                              : ambient + (20.0 + _genLoadFrac * 15.0) * dcFanPower;
        State.DcBusTempC = SimMath.FirstOrderLag(State.DcBusTempC, dcBusTarget, 100.0, dt);

        // Gearbox: gop pumps oil through the box + its heat exchanger.
        // At rest, the gearbox heater holds the box's own oil at the target.
        double gearOilTarget = idle
                                ? (GearboxHeaterActive ? lube.OilHeatedTargetC : ambient)
                                : (_gboxOilFrac > 0 ? State.OilTempC + 4.0 : State.OilTempC + 14.0);
        State.GearboxOilTempC = SimMath.FirstOrderLag(State.GearboxOilTempC, gearOilTarget, 120.0, dt);

        // Bearings ride with oil temp plus friction the minute the shaft turns.
        double bearingTarget = (idle) ? ambient : State.OilTempC + 2.0 + _activeFrac * 3.0;
        State.BearingTempC = SimMath.FirstOrderLag(State.BearingTempC, bearingTarget, 150.0, dt);

        // Vibration: balanced once running at speed; rises with overspeed and braking.
        double syncRpm = Math.Max(1.0, Config.SynchronousShaftRpm);
        // Vibration is set directly, not lagged. Example: 1575 rpm on 1500 gives 0.05 excess, so
        // 60 × 0.05 = 3 mm/s plus 1.2 × 1.05 = 1.26, plus 3 more if the brake is on.
        double speedExcess = Math.Max(0, State.ShaftRpm / syncRpm - 1.0);
        State.VibrationMmS = _activeFrac * 1.2 + speedExcess * 60.0 + (State.BrakeEngaged ? 3.0 : 0);
    }

    private AuxReadouts BuildAux()
    {
        // Readout jitter is keyed by a 5 s clock bucket plus a distinct number for each reading.
        long bucket = (long)(_clockSec / 5.0);
        double Jitter(long k, double a) => SimMath.StableOffset(bucket * 7919L + k, a);

        // Here stopped also covers Tripped, which arms the brakes readout and drops the DC
        // protection temperature to ambient.
        bool stopped = State.State is OperationalState.Stopped or OperationalState.Tripped;
        var protection = Config.Protection;
        double ambient = AmbientAirTempC;
        double warningMargin = protection.WarningMarginC;
        // A reading warns within the warning margin of its trip, e.g. a 130 degC trip with a 10
        // degC margin warns above 120 degC.
        bool statorWarn  = State.StatorTempC  > protection.StatorTripC  - warningMargin;
        bool bearingWarn = State.BearingTempC > protection.BearingTripC - warningMargin;
        bool oilWarn     = State.OilTempC     > protection.OilTripC     - warningMargin;
        bool gearboxWarn = State.GearboxOilTempC > protection.GearboxTripC - warningMargin;
        bool dcBusWarn   = State.DcBusTempC   > protection.DcBusTripC   - warningMargin;

        // Smallest headroom to trip among stator, bearing, oil and gearbox; the DC bus is not
        // included, and the value goes negative once any of them passes its trip.
        double coolingMargin = Math.Min(
            Math.Min(protection.StatorTripC - State.StatorTempC, protection.BearingTripC - State.BearingTempC),
            Math.Min(protection.OilTripC - State.OilTempC, protection.GearboxTripC - State.GearboxOilTempC));

        // Pump flow & pressure follow the running pumps and the shaft speed; low flow
        // with Main DC closed raises the flow alarm.
        double oilFlow = _oilPumpFrac > 0 ? _oilPumpFrac * (65.0 + _activeFrac * 35.0) + Jitter(17, 1.2) : 0;
        // Low flow alarms only with Main DC closed, so a stopped, de-energised unit does not raise
        // flow alarms.
        bool   oilLow  = State.MainDcClosed && oilFlow < protection.OilFlowAlarmLpm;
        double coolFlow = _coolPumpFrac > 0 ? _coolPumpFrac * (120.0 + _activeFrac * 60.0) + Jitter(23, 2.0) : 0;
        bool   coolLow  = State.MainDcClosed && coolFlow < protection.CoolantFlowAlarmLpm;

        double omega = RpmToRad(State.ShaftRpm);
        // Gearbox torque is recomputed from mechanical power and speed, reading 0 near standstill
        // to avoid dividing by zero.
        double torqueShaft = omega > 1e-3 ? _pMechW / omega : 0;
        double vline = Config.AcTopology.PhaseToPhaseV;

        // In Auto the AVR readout shows the live line voltage, or flux times nominal before any
        // voltage exists, and Auto excitation shows 60 % plus 25 % at full load while Online or
        // Synchronising. The synchroscope flag here only checks the phase within 1.5 degrees and
        // is separate from State.SynchroLocked.
        return new AuxReadouts
        {
            OilTempC             = State.OilTempC,
            OilPressureBarA      = _oilPumpFrac > 0 ? 3.4 + _activeFrac * 0.4 + Jitter(12, 1.0) : 0,
            OilPressureBarB      = _oilPumpFrac > 0 ? 3.4 + _activeFrac * 0.4 + Jitter(13, 1.0) : 0,
            OilPressurePumpA     = PumpRuns("a2-op1") ? 4.1 + Jitter(14, 0.08) : 0,
            OilPressurePumpB     = PumpRuns("a2-op2") ? 4.1 + Jitter(15, 0.08) : 0,
            OilLevelL            = 380.0 + Jitter(16, 1.5),
            OilFlowLpm           = oilFlow,
            OilFlowAlarm         = oilLow,
            CoolantTempC         = State.CoolantTempC,
            CoolantPressurePsi   = _coolPumpFrac > 0 ? 36.0 + Jitter(22, 0.6) : 0,
            CoolantFlowLpm       = coolFlow,
            CoolantFlowAlarm     = coolLow,
            GearboxInputRpm      = State.ShaftRpm,
            GearboxOutputRpm     = State.ShaftRpm / Config.Gearbox.ShaftToGenRatio,
            GearboxTorqueNm      = torqueShaft,
            GearboxOilTempC      = State.GearboxOilTempC,
            DcBusTempC           = State.DcBusTempC,
            DcProtectionTempC    = stopped ? ambient + Jitter(32, 0.3) : ambient + 14.0 + _genLoadFrac * 6.0 + Jitter(32, 0.3),
            DcBusVoltageV        = _vdcBusV,
            DcBusCurrentA        = _idcInA,
            DcBusEnergised       = State.MainDcClosed,
            AuxLoadKw            = _auxLoadKw,
            AuxHeaterKw          = _auxHeaterKw,
            AuxInverterRatedKw   = Config.AuxInverter.RatedPowerKw,
            AuxBusEnergised      = _auxLive,
            AuxInverterOverload  = _auxOverload,

            // Machine cooling inlet follows the coolant loop.
            GenCoolantTempC      = State.CoolantTempC + 4.0,
            GenCoolantFlowLpm    = _coolPumpFrac > 0 ? coolFlow * 0.65 + Jitter(43, 0.8) : 0,

            // GenTempC = the AC-machine (stator) temperature.
            GenTempC             = State.StatorTempC,
            GenHeaterOn          = GenHeaterActive,

            // Gen field / exciter readouts: manual setpoints when in Manual, otherwise
            // the live values.
            AvrSetpointV         = State.AvrMode == "Manual" ? State.AvrSetpointV
                                   : (_vacLLV > 0 ? _vacLLV : State.FieldFluxPu * vline),
            QSetpointMvar        = State.QMode == "Manual" ? State.QSetpointMvar : _qVar / 1e6,
            ExcitationPct        = State.ExcitationMode == "Manual" ? State.ExcitationPct
                                   : (State.State is OperationalState.Online or OperationalState.Synchronising
                                      ? 60.0 + _genLoadFrac * 25.0 : 0),
            PhaseAngleDeg        = State.PhaseAngleDeg,
            SynchroLocked        = Math.Abs(State.PhaseAngleDeg) < 1.5,

            MotorRpm             = State.ShaftRpm,
            MotorPowerInputMw    = _pdcInW / 1e6,
            InertiaGvas          = Config.Shaft.StoredEnergyMjAt(State.ShaftRpm) / 1000.0,

            BearingATempC        = State.BearingTempC + Jitter(51, 0.3),    // drive-end/aux pair; combined shown on gauge
            BearingBTempC        = State.BearingTempC + 0.5 + Jitter(52, 0.3),
            BrakesArmed          = stopped,
            ThermalTripArmed     = true,
            LubeTripArmed        = !oilLow,
            FuseHealth           = true,
            BrakeEngaged         = State.BrakeEngaged,
            VibrationMmS         = State.VibrationMmS,
            VibrationWarn        = State.VibrationMmS > protection.VibrationAlarmMmS,
            DeRatePct            = Math.Max(0d, (1d - _deRateFactor) * 100d),

            AmbientAirTempC      = ambient,
            CoolingWaterInletC   = CoolingWaterInletC,
            CoolingMarginC               = coolingMargin,

            StatorWarn           = statorWarn,
            BearingWarn          = bearingWarn,
            OilWarn              = oilWarn,
            GearboxWarn          = gearboxWarn,
            DcBusWarn            = dcBusWarn,
            AnyWarning           = statorWarn || bearingWarn || oilWarn || gearboxWarn || dcBusWarn,
        };
    }

    private void EvaluateProtections(double dt)
    {
        // Overspeed and over-torque act at once in every driven state; the sustained checks after
        // them run only Online.
        var p = Config.Protection;

        // Overspeed / over-torque guards apply whenever the shaft is being driven.
        bool live = State.State is OperationalState.SpinningUp or OperationalState.Synchronising or OperationalState.Online;
        if (live)
        {
            // Example: a 1.1 trip fraction on 1500 rpm trips above 1650 rpm.
            if (State.ShaftRpm > p.OverspeedTripFraction * Config.SynchronousShaftRpm)
            {
                TripUnit($"Overspeed {State.ShaftRpm:F0} rpm > {p.OverspeedTripFraction * 100.0:F0} % of synchronous (OM 7.2)");
            }

            // The absolute value makes regenerative torque trip as well as motoring torque.
            if (Math.Abs(State.DriveTorqueNm) > p.OverTorqueTripPu * Config.DcDrive.RatedTorqueNm)
            {
                TripUnit($"Over-torque {State.DriveTorqueNm / 1000.0:F1} kNm > {p.OverTorqueTripPu:F1}x rated  -  shaft-shear guard");
            }
        }

        // A trip from the checks above also ends the pass here, because the unit is now Tripped.
        if (State.State != OperationalState.Online)
        {
            // The sustained-trip timers only accumulate while online.
            State.ResetTripTimers();
            return;
        }

        // ---- Sustained alarms: accumulate while the alarm holds, trip when the
        //      sustain threshold is crossed, and re-zero when the alarm clears before
        //      the threshold, so a rapid oscillator cannot false-trip. ----
        if (_aux.OilFlowAlarm)
        {
            State.OilAlarmSustainedSec += dt;
            if (State.OilAlarmSustainedSec >= p.OilAlarmTripSustainSec)
            {
                TripUnit($"Lube-oil flow alarm sustained > {p.OilAlarmTripSustainSec / 60.0:F0} min (OM 7.2)");
            }
        }
        else State.OilAlarmSustainedSec = 0;

        if (_aux.CoolantFlowAlarm)
        {
            State.CoolantAlarmSustainedSec += dt;
            if (State.CoolantAlarmSustainedSec >= p.CoolantAlarmTripSustainSec)
            {
                TripUnit($"Coolant flow alarm sustained > {p.CoolantAlarmTripSustainSec / 60.0:F0} min (OM 7.2)");
            }
        }
        else State.CoolantAlarmSustainedSec = 0;

        // Temperature trips follow the same sustain rule.
        if (State.StatorTempC > p.StatorTripC)
        {
            State.StatorOverTempSustainedSec += dt;
            if (State.StatorOverTempSustainedSec >= p.StatorTripSustainSec)
            {
                TripUnit($"Stator over-temperature {State.StatorTempC:F1}  degC > {p.StatorTripC:F0}  degC (OM 7.1)");
            }
        }
        else State.StatorOverTempSustainedSec = 0;

        if (State.OilTempC > p.OilTripC)
        {
            State.OilOverTempSustainedSec += dt;
            if (State.OilOverTempSustainedSec >= p.OvertempTripSustainSec)
            {
                TripUnit($"Lube-oil over-temperature {State.OilTempC:F1}  degC > {p.OilTripC:F0}  degC (OM 7.1)");
            }
        }
        else State.OilOverTempSustainedSec = 0;

        if (State.BearingTempC > p.BearingTripC)
        {
            State.BearingOverTempSustainedSec += dt;
            if (State.BearingOverTempSustainedSec >= p.OvertempTripSustainSec)
            {
                TripUnit($"Bearing over-temperature {State.BearingTempC:F1}  degC > {p.BearingTripC:F0}  degC (OM 7.1)");
            }
        }
        else State.BearingOverTempSustainedSec = 0;

        if (State.GearboxOilTempC > p.GearboxTripC)
        {
            State.GearboxOverTempSustainedSec += dt;
            if (State.GearboxOverTempSustainedSec >= p.OvertempTripSustainSec)
            {
                TripUnit($"Gearbox over-temperature {State.GearboxOilTempC:F1}  degC > {p.GearboxTripC:F0}  degC (OM 7.1)");
            }
        }
        else State.GearboxOverTempSustainedSec = 0;

        if (State.DcBusTempC > p.DcBusTripC)
        {
            State.DcBusOverTempSustainedSec += dt;
            if (State.DcBusOverTempSustainedSec >= p.OvertempTripSustainSec)
            {
                TripUnit($"DC-bus over-temperature {State.DcBusTempC:F1}  degC > {p.DcBusTripC:F0}  degC (OM 7.1)");
            }
        }
        else State.DcBusOverTempSustainedSec = 0;

        // ---- Grid protections ----

        // Grid frequency deviation from nominal.
        double deltaGridHz = Math.Abs(GridFrequencyHz - Config.AcTopology.GridNominalHz);
        if (deltaGridHz > p.GridFreqTripDeviationHz)
        {
            State.GridFreqDeviationSustainedSec += dt;
            if (State.GridFreqDeviationSustainedSec >= p.GridFreqTripSustainSec)
            {
                TripUnit($"Grid deltaf {deltaGridHz:F2} Hz > {p.GridFreqTripDeviationHz:F1} Hz  -  disconnect (OM 7.2)");
            }
        }
        else State.GridFreqDeviationSustainedSec = 0;

        // AC over/under-voltage.
        double voltsPu = NominalAcVoltage > 0
                         ? (Config.AcTopology.PhaseCount > 1 ? _vacLLV : _vacV) / NominalAcVoltage
                         : 1.0;
        if (voltsPu > p.AcOverVoltagePu || voltsPu < p.AcUnderVoltagePu)
        {
            State.AcVoltageSustainedSec += dt;
            if (State.AcVoltageSustainedSec >= p.AcVoltageTripSustainSec)
            {
                TripUnit($"AC {(voltsPu > 1.0 ? "over" : "under")}-voltage {voltsPu * 100.0:F0} % of nominal (A3)");
            }
        }
        else State.AcVoltageSustainedSec = 0;

        // Over/under-frequency band: a brief excursion inside the sustain window
        // rides through without tripping.
        if (GridFrequencyHz > p.OverFrequencyHz || GridFrequencyHz < p.UnderFrequencyHz)
        {
            State.FreqBandSustainedSec += dt;
            if (State.FreqBandSustainedSec >= p.FrequencyBandTripSustainSec)
            {
                TripUnit($"Grid frequency {GridFrequencyHz:F2} Hz outside {p.UnderFrequencyHz:F0}-{p.OverFrequencyHz:F0} Hz band (A3)");
            }
        }
        else State.FreqBandSustainedSec = 0;

        // ---- RoCoF loss-of-mains: a fast rate-of-change of frequency, if it persists,
        // trips the unit so it doesn't run on islanded. ----
        if (Math.Abs(State.RocofHzPerSec) > p.RocofTripHzPerSec)
        {
            State.RocofSustainedSec += dt;
            if (State.RocofSustainedSec >= p.RocofTripSustainSec)
            {
                TripUnit($"RoCoF {State.RocofHzPerSec:F2} Hz/s > {p.RocofTripHzPerSec:F1} Hz/s  -  loss-of-mains (A3)");
            }
        }
        else State.RocofSustainedSec = 0;

        // ---- Reverse power: importing more than the anti-motor threshold for the
        // sustained window = a directional trip. ----
        if (_peW < -p.ReversePowerTripPu * EffectiveNameplateW)
        {
            State.ReversePowerSustainedSec += dt;
            if (State.ReversePowerSustainedSec >= p.ReversePowerTripSustainSec)
            {
                TripUnit($"Reverse power {_peW / 1e6:F2} MW import > {p.ReversePowerTripPu * 100.0:F0} %  -  directional trip");
            }
        }
        else State.ReversePowerSustainedSec = 0;

        // ---- Loss of excitation: field collapsed below the setpoint while the
        // unit is online = trip. ----
        if (State.FieldFluxPu < p.LossOfExcitationPu)
        {
            State.LossOfExcSustainedSec += dt;
            if (State.LossOfExcSustainedSec >= p.LossOfExcitationSustainSec)
            {
                TripUnit($"Loss of excitation  -  field {State.FieldFluxPu * 100.0:F0} % < {p.LossOfExcitationPu * 100.0:F0} %");
            }
        }
        else State.LossOfExcSustainedSec = 0;

        // ---- AC over-current: the highest phase current against the rated armature
        // current; instantaneous. ----
        double ratedA = Config.GenHead.RatedMva * 1e6 / ((Config.AcTopology.PhaseCount > 1 ? SimMath.Sqrt3 : 1.0) * Math.Max(1.0, NominalAcVoltage));   // full load: S / (sqrt3 V_LL), or S / V single-phase
        double acIA   = Math.Max(_iacA, Math.Max(_iacL1, Math.Max(_iacL2, _iacL3)));
        if (acIA > p.OvercurrentTripPu * ratedA)
        {
            TripUnit($"Over-current {acIA:F0} A > {p.OvercurrentTripPu:F1}x rated (OM 7.2)");
        }

        // ---- DC bus protection: bus voltage against its over/under-voltage band and
        // bus current against the rated armature current. ----
        double dcNomV = Math.Max(1.0, Config.DcSource.StringVoltageV);
        // With battery smoothing the bus follows battery voltage, 85 % to 105 % of string voltage
        // by state of charge, so a low SoC can pull the bus toward the undervoltage limit.
        double vdcPu  = _vdcBusV / dcNomV;
        if (vdcPu > p.DcOverVoltagePu || vdcPu < p.DcUnderVoltagePu)
        {
            State.DcVoltageSustainedSec += dt;
            if (State.DcVoltageSustainedSec >= p.DcVoltageTripSustainSec)
            {
                TripUnit($"DC-bus {(vdcPu > 1.0 ? "over" : "under")}-voltage {vdcPu * 100.0:F0} % of nominal");
            }
        }
        else State.DcVoltageSustainedSec = 0;

        double ratedDcA = Math.Max(1.0, Config.DcDrive.RatedArmatureCurrentA);
        // Bus current includes the aux load, and the rated current is floored at 1 A.
        if (_idcInA > p.DcOvercurrentPu * ratedDcA)
        {
            State.DcOvercurrentSustainedSec += dt;
            if (State.DcOvercurrentSustainedSec >= p.DcOvercurrentSustainSec)
            {
                TripUnit($"DC over-current {_idcInA:F0} A > {p.DcOvercurrentPu:F1}x rated armature");
            }
        }
        else State.DcOvercurrentSustainedSec = 0;

        if (State.VibrationMmS > p.VibrationTripMmS)
        {
            State.VibrationSustainedSec += dt;
            if (State.VibrationSustainedSec >= p.VibrationTripSustainSec)
            {
                TripUnit($"Vibration {State.VibrationMmS:F1} mm/s > {p.VibrationTripMmS:F1} mm/s  -  controlled stop (OM 7.2)");
                // As the last check, the early return after a vibration trip skips nothing.
                return;
            }
        }
        else State.VibrationSustainedSec = 0;
    }

    private void UpdateSyncLock()
    {
        var prot = Config.Protection;
        double nominalV = NominalAcVoltage;
        // Before any measured AC voltage exists, flux times nominal stands in as the generator
        // voltage.
        double syncV = Config.AcTopology.PhaseCount > 1 ? (_vacLLV > 0 ? _vacLLV : State.FieldFluxPu * nominalV) : (_vacV > 0 ? _vacV : State.FieldFluxPu * nominalV);
        State.DeltaFreqHz        = Math.Abs(_genHz - GridFrequencyHz);
        State.DeltaPhaseDeg      = Math.Abs(State.PhaseAngleDeg);
        // Example: flux 0.98 while synchronising gives a 2 % voltage difference; a zero nominal
        // gives 1.0 so lock can never be met.
        State.DeltaVoltFraction  = nominalV > 0 ? Math.Abs(syncV - nominalV) / nominalV : 1.0;

        bool wasLocked = State.SynchroLocked;
        // Lock needs all three within tolerance, with the phase strictly inside its limit; any
        // other state clears it.
        State.SynchroLocked = (State.State == OperationalState.Synchronising
                               || State.State == OperationalState.Online)
                              && State.DeltaFreqHz      <= prot.SyncDeltaFreqHz
                              && State.DeltaPhaseDeg    <  prot.SyncDeltaPhaseDeg
                              && State.DeltaVoltFraction <= prot.SyncDeltaVoltFraction;

        // The lock is logged only on its rising edge while Synchronising.
        if (State.SynchroLocked && !wasLocked && State.State == OperationalState.Synchronising)
        {
            Log(EventSeverity.Ok, "SYNC", $"Synchroscope LOCK  -  deltaf {State.DeltaFreqHz:F3} Hz, |deltaphi| {State.DeltaPhaseDeg:F2} deg, " +
                                          $"deltaV {State.DeltaVoltFraction * 100.0:F2} % (OM 3.5)");
        }

        // AutoSync closes Main AC directly and disarms, so it fires once; the next Advance then
        // takes the unit Online.
        if (State.AutoSyncArmed && State.State == OperationalState.Synchronising && State.SynchroLocked && !State.MainAcClosed)
        {
            State.MainAcClosed    = true;
            State.AutoSyncArmed   = false;
            State.LastInterlockMessage =
                $"AutoSync engaged  -  Main AC closed at lock (deltaf {State.DeltaFreqHz:F3} Hz, " +
                $"|deltaphi| {State.DeltaPhaseDeg:F2} deg, deltaV {State.DeltaVoltFraction * 100.0:F2} %)";
            Log(EventSeverity.Ok, "BREAKER", "Main AC closed by AutoSync at lock");
        }
    }
}
