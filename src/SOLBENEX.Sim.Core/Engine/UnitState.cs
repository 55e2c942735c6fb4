using System;
using System.Collections.Generic;
using SOLBENEX.Sim.Core.Configuration;
using SOLBENEX.Sim.Core.Telemetry;

namespace SOLBENEX.Sim.Core.Engine;

/// <summary>
/// The mutable truth of one SOLBENEX Unit at a simulated instant. Owned by the timeline, written
/// by the physics engine, read by the telemetry/analytics producers each tick. Has no
/// thread-safety — the timeline is the single serialized
/// writer; producers copy a snapshot rather than reading while the tick mutates.
/// </summary>
public sealed class UnitState
{
    // ---- commanded state (the simulated unit is *commanded*) ----------
    /// <summary>Current state of the unit's start/stop sequence.</summary>
    public OperationalState State { get; set; }
    /// <summary>Entry time of the current <see cref="State"/> — drives the acquire/commit dwells.</summary>
    public double StateEnteredClockSec { get; set; }
    /// <summary>Why the last StartSequence attempt was refused (null = startable).</summary>
    public string? LastInterlockMessage { get; set; }
    /// <summary>What latched the Fault (null = healthy).</summary>
    public string? TripReason { get; set; }
    /// <summary>
    /// Breaker positions; nothing in this class enforces an order between them.
    /// </summary>
    public bool MainDcClosed { get; set; }
    public bool BusBreakerClosed { get; set; }
    public bool MainAcClosed { get; set; }
    public bool AuxAcClosed { get; set; }
    /// <summary>String selector: "Auto" or "Manual".</summary>
    public string AvrMode { get; set; } = "Auto";
    /// <summary>String selector: Auto / Manual / Voltage Offset.</summary>
    public string QMode { get; set; } = "Auto";
    /// <summary>String selector: "Auto" or "Manual" — forces the field-forcing excitation magnitude.</summary>
    public string ExcitationMode { get; set; } = "Auto";
    /// <summary>String selector: Auto / Manual / Voltage Control.</summary>
    public string OperationMode { get; set; } = "Auto";
    /// <summary>String selector: Auto (energize AC topology) / Manual (hold terminals) / Voltage Offset.</summary>
    public string VoltageControlMode { get; set; } = "Auto";
    /// <summary>String selector: Auto / Manual — startup override for bypassing PreStart handshake.</summary>
    public string StartupOverrideMode { get; set; } = "Auto";
    /// <summary>
    /// Left at 0 by a bare constructor; FromConfig seeds the two voltage setpoints from the
    /// configured nominal.
    /// </summary>
    public double AvrSetpointV { get; set; }
    public double QSetpointMvar { get; set; }
    public double PowerTargetMw { get; set; }
    public double VoltageOffsetV { get; set; }
    public double ManualVoltageV { get; set; }
    /// <summary>Manual field-forcing excitation as % of nominal (TSG Burbo doc.)</summary>
    public double ExcitationPct { get; set; } = 70;
    public double LoadPercent { get; set; }
    public bool AutoSyncArmed { get; set; }
    /// <summary>Ancillary selectors (cooling fan, gear mode, GT/fan mode — EG2.2-105/106).</summary>
    public Dictionary<string, string> Ancillary { get; } = new();

    /// <summary>
    /// Returns the fallback both when the key is absent and when its value is null, empty or
    /// whitespace, so a blank selector reads the same as a missing one ("Off" by default).
    /// </summary>
    public string AncillarySel(string key, string fallback = "Off")
        => Ancillary.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

    // ---- physics state -------------------------------------------------------------------------
    public double ShaftRpm { get; set; }
    /// <summary>PI speed reference (follows the flux command — never a step).</summary>
    public double SpeedRefRpm { get; set; }
    public double DriveTorqueNm { get; set; }
    public double ExportPowerW { get; set; }
    /// <summary>
    /// The 12 °C defaults hold only for a directly constructed state; FromConfig overwrites all six
    /// temperatures from the environment config.
    /// </summary>
    public double StatorTempC { get; set; } = Ambient;
    public double OilTempC { get; set; } = Ambient;
    public double CoolantTempC { get; set; } = Ambient;
    public double DcBusTempC { get; set; } = Ambient;
    public double GearboxOilTempC { get; set; } = Ambient;
    public double BearingTempC { get; set; } = Ambient;
    public double VibrationMmS { get; set; }
    /// <summary>
    /// Overwritten by FromConfig with the configured initial SoC.
    /// </summary>
    public double SoCPct { get; set; } = 75;
    public bool BrakeEngaged { get; set; }
    public double FieldFluxPu { get; set; }
    public double FreqHz { get; set; }
    public double RocofHzPerSec { get; set; }
    /// <summary>
    /// Fixed 12 slots. RocofRingIdx is a bare field, so whoever advances it must keep it within
    /// 0..11 or the next write throws.
    /// </summary>
    public readonly double[] RocofRing = new double[12];
    public int RocofRingIdx;
    public double PhaseAngleDeg { get; set; }
    public double NadirHz { get; set; }
    public double CyclesAvoided { get; set; }
    public double LastRunningShaftRpm { get; set; }

    /// <summary>Ambient / inlet temperature every thermal state relaxes toward when idle.</summary>
    public const double Ambient = 12.0;

    // ---- protection evaluation: sustained-duration accumulators + the event log (EG2.2-215/905)
    /// <summary>Seconds each condition has been sustained (Guide EG0.13 trip timing).</summary>
    public double OilAlarmSustainedSec { get; set; }
    public double CoolantAlarmSustainedSec { get; set; }
    public double StatorOverTempSustainedSec { get; set; }
    public double GridFreqDeviationSustainedSec { get; set; }
    public double OilOverTempSustainedSec { get; set; }
    public double BearingOverTempSustainedSec { get; set; }
    public double GearboxOverTempSustainedSec { get; set; }
    public double DcBusOverTempSustainedSec { get; set; }
    public double AcVoltageSustainedSec { get; set; }
    public double FreqBandSustainedSec { get; set; }
    public double RocofSustainedSec { get; set; }
    public double ReversePowerSustainedSec { get; set; }
    public double LossOfExcSustainedSec { get; set; }
    public double DcVoltageSustainedSec { get; set; }
    public double DcOvercurrentSustainedSec { get; set; }
    public double OverTorqueSustainedSec { get; set; }
    public double VibrationSustainedSec { get; set; }
    public double AuxOverloadSustainedSec { get; set; }

    /// <summary>Clear all sustain timers — run teardown to break the fault oscillation (TSG-130).</summary>
    public void ResetTripTimers()
    {
        // Every *SustainedSec property must appear here. One that is left out keeps its
        // accumulated time across the reset.
        StatorOverTempSustainedSec = CoolantAlarmSustainedSec = OilAlarmSustainedSec = 0;
        OilOverTempSustainedSec = BearingOverTempSustainedSec = 0;
        GridFreqDeviationSustainedSec = DcBusOverTempSustainedSec = AcVoltageSustainedSec = 0;
        GearboxOverTempSustainedSec = FreqBandSustainedSec = ReversePowerSustainedSec = LossOfExcSustainedSec = RocofSustainedSec = 0;
        DcVoltageSustainedSec = DcOvercurrentSustainedSec = OverTorqueSustainedSec = VibrationSustainedSec = 0;
        AuxOverloadSustainedSec = 0;
    }

    private readonly List<SimEvent> _eventLog = new();
    private long _eventSeq;
    /// <summary>
    /// The bound on both RecentEvents and EventsAfter. Older entries are dropped, not archived.
    /// </summary>
    private const int EventLogCap = 600;

    /// <summary>Appends a protection event carrying the next sequence number, so a consumer pulls
    /// only what it has not yet seen (TSG EG2.2-905 / EG0.10); the log keeps the newest 600.
    /// Returns the event for convenience.</summary>
    public SimEvent LogEvent(double clockSec, string utc, EventSeverity sev, string category, string message)
    {
        // Pre-increment makes the first Seq 1, so LatestEventSeq == 0 always means "nothing
        // logged". Seq keeps rising after trimming and is never reused.
        var ev = new SimEvent { Seq = ++_eventSeq, ClockSec = clockSec, TimestampUtc = utc,
            Severity = sev, Category = category, Message = message };
        _eventLog.Add(ev);
        // Trims from the front so the list stays in ascending Seq order, which EventsAfter depends
        // on. With one add per call, this removes exactly one entry once full.
        if (_eventLog.Count > EventLogCap) _eventLog.RemoveRange(0, _eventLog.Count - EventLogCap);
        return ev;
    }

    /// <summary>The most recent <paramref name="n"/> events, newest last. Empty when nothing logged.</summary>
    public IReadOnlyList<SimEvent> RecentEvents(int n)
        => _eventLog.Count > n ? _eventLog.GetRange(_eventLog.Count - n, n).ToArray() : _eventLog.ToArray();

    /// <summary>Delta pull (EG2.2-905): events with <see cref="SimEvent.Seq"/> strictly greater than
    /// <paramref name="afterSeq"/>, not capped but bounded by the 600-event ring — an empty array
    /// when nothing is new. Found by a reverse scan, so a stable backlog costs O(new), not O(log).</summary>
    public IReadOnlyList<SimEvent> EventsAfter(long afterSeq)
    {
        var list = new List<SimEvent>();
        // Stops at the first entry with Seq <= afterSeq. A consumer more than 600 events behind
        // gets the whole retained log, and the events before it are gone without notice.
        for (var i = _eventLog.Count - 1; i >= 0 && _eventLog[i].Seq > afterSeq; i--)
            list.Add(_eventLog[i]);
        // The scan collected newest-first; this restores oldest-first order.
        list.Reverse();
        return list;
    }

    /// <summary>The highest sequence number ever issued (0 = nothing logged).</summary>
    public long LatestEventSeq => _eventSeq;

    /// <summary>Grid reference frame: deltas are vs the grid (EG0.9), armed by the semi-auto synchro command.</summary>
    public bool SynchroLocked { get; set; }
    public double DeltaFreqHz { get; set; }
    public double DeltaPhaseDeg { get; set; }
    public double DeltaVoltFraction { get; set; }

    /// <summary>
    /// Builds a cold, at-rest, de-energized state. Everything not set here keeps its property
    /// default.
    /// </summary>
    public static UnitState FromConfig(SolbenexUnitConfig cfg)
    {
        // AVR setpoint is in *line* volts — terminal line-to-line for a three-phase AC, line-to-
        // ground for a single-phase (PQI IDF 2.2 PhaseCount, TSG EG2.2-105).
        var nominalV = cfg.AcTopology.PhaseCount > 1
            ? cfg.AcTopology.PhaseToPhaseV
            : cfg.AcTopology.PhaseToGroundV;
        // Component temperatures start cold: stator and coolant at the cooling-water inlet,
        // oil, DC bus, gearbox and bearings at ambient air.
        var ambient = cfg.Environment.AmbientAirTempC;
        // Cooling-water inlet temperature, applied to the water-cooled parts (stator, coolant).
        var cwi = cfg.Environment.CoolingWaterInletC;
        // Both voltage setpoints start at the same nominal value, so Auto and Manual AVR modes
        // begin from identical targets.
        return new UnitState
        {
            AvrSetpointV = nominalV,
            ManualVoltageV = nominalV,
            SoCPct = cfg.Bess.InitialSoCPct,
            NadirHz = cfg.AcTopology.GridNominalHz,   // rolling cycle-min starts at nominal
            FreqHz = 0, // 0 = machine de-energized (at rest); set to grid nominal once energized
            StatorTempC = cwi,
            CoolantTempC = cwi,
            OilTempC = ambient,
            DcBusTempC = ambient,
            GearboxOilTempC = ambient,
            BearingTempC = ambient,
        };
    }
}
