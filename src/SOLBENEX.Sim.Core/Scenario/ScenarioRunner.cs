using System.Text.Json;
using System.Text.Json.Serialization;
using SOLBENEX.Sim.Core.Engine;
using SOLBENEX.Sim.Core.Telemetry;

namespace SOLBENEX.Sim.Core.Scenario;

/// <summary>One time-stamped instruction to apply to a running simulator.
/// </summary>
public sealed record ScenarioEvent
{
    /// <summary>Simulated seconds from scenario start when this event fires.</summary>
    public double AtSec { get; init; }

    /// <summary>What kind of instruction this is  -  selects which of the optional
    /// fields below is consulted.</summary>
    public ScenarioAction Action { get; init; }

    /// <summary>Target of a Breaker/Mode/Setpoint/Ancillary action: breaker key
    /// (maindc, busbreaker, auxac, mainac, sync), mode key (startup, soc, ...),
    /// setpoint key (loadpercent, avrvoltage, ...), or ancillary key (a2-op1, a3-cpA, ...).</summary>
    public string? Id { get; init; }

    /// <summary>Mode action only: Auto, On/Run, Off/Stop, Override.</summary>
    public string? Mode { get; init; }

    /// <summary>Setpoint/GridFreq/GridVoltage action: the target value.</summary>
    public double? Value { get; init; }

    /// <summary>Breaker action: true = close, false = open.</summary>
    public bool? Flag { get; init; }

    /// <summary>Ramp actions only: seconds to ramp from the current value to
    /// <see cref="Value"/>. 0/null = step-like (reaches target within one tick).</summary>
    public double? RampSec { get; init; }

    /// <summary>
    /// Free text for people reading the scenario; the runner never reads it.
    /// </summary>
    public string? Note { get; init; }
}

/// <summary>A whole authored course of events  -  serialisable for the "Preload
/// Scenario" flow, screen recordings, and regression.</summary>
public sealed class Scenario
{
    public string Name { get; set; } = "Scenario";

    /// <summary>Fixed timestep in seconds. Deterministic: the same scenario +
    /// seed reproduces exactly.</summary>
    public double TickSec { get; set; } = 0.05;

    public double DurationSec { get; set; } = 120;

    /// <summary>When true, the runner shortens commissioning lags (skips the
    /// lube min-run-up wait, quickens run-up) so a surge/trip scenario reaches
    /// interesting dynamics inside a short recorded clip. Leave false for
    /// scenarios that exercise startup itself (e.g. NormalStartup).</summary>
    public bool QuickStart { get; set; }

    /// <summary>
    /// Events need not be in time order here, because the runner sorts them by AtSec. Commission()
    /// builds a fresh list on each call, so scenarios never share a list.
    /// </summary>
    public List<ScenarioEvent> Events { get; set; } = new();

    /// <summary>Cold-and-dark startup: close Main DC, lube/coolant/DC-fans,
    /// start, build to full speed, close Main AC, 50 % docile droop support.
    /// Mirrors the hand-driven Operator's Manual section 3 / 6.1 flow.</summary>
    public static Scenario NormalStartup() => new()
    {
        Name = "Cold-and-dark startup (OM 3 / 6.1)",
        DurationSec = 1080,
        Events = Commission()
            .Concat(new[]
            {
                new ScenarioEvent { AtSec = 1000, Action = ScenarioAction.Setpoint,
                                    Id = "loadpercent", Value = 50, Note = "Take 50 % steady support" },
            })
            .ToList(),
    };

    /// <summary>Cold-and-dark startup, then a sustained under-frequency surge
    /// that the unit rides through and rides back (OM 5.4 "The
    /// Kiss" / "The Hell's Angel" style).</summary>
    public static Scenario StartupThenSurge() => new()
    {
        Name = "Surge response (OM 5.4)",
        DurationSec = 150,
        QuickStart = true,
        Events = Commission()
            .Concat(new[]
            {
                new ScenarioEvent { AtSec = 60, Action = ScenarioAction.GridFreq,
                                    Value = 49.30, RampSec = 2, Note = "Frequency dip  -  shortfall" },
                new ScenarioEvent { AtSec = 80, Action = ScenarioAction.GridFreq,
                                    Value = 50.00, RampSec = 6, Note = "Recovery" },
            })
            .ToList(),
    };

    /// <summary>Startup, run at 60 %, then lose both coolant pumps  -  latches a
    /// genuine trip (Trip Reason + Reset, OM 7.2).</summary>
    public static Scenario CoolantLossTrip() => new()
    {
        Name = "Coolant loss trip (OM 7.2)",
        DurationSec = 420,
        QuickStart = true,
        Events = Commission()
            .Concat(new[]
            {
                new ScenarioEvent { AtSec = 50, Action = ScenarioAction.Setpoint, Id = "loadpercent", Value = 60 },
                new ScenarioEvent { AtSec = 60, Action = ScenarioAction.Ancillary, Id = "a3-cpA", Mode = "Off" },
                new ScenarioEvent { AtSec = 60, Action = ScenarioAction.Ancillary, Id = "a3-cpB", Mode = "Off",
                                    Note = "Both coolant pumps Off  -  alarm latches" },
            })
            .ToList(),
    };

    /// <summary>Startup at 100 %, then a heatwave (ambient climbs to 45 degC)
    /// followed by losing the lube oil pumps  -  cooling starvation, bearing
    /// temperatures climb toward their own trip thresholds (OM 7.1).</summary>
    public static Scenario HeatwaveCoolingLoss() => new()
    {
        Name = "Heatwave + cooling loss (OM 7.1)",
        DurationSec = 340,
        QuickStart = true,
        Events = Commission()
            .Concat(new[]
            {
                new ScenarioEvent { AtSec = 50, Action = ScenarioAction.Setpoint, Id = "loadpercent", Value = 100,
                                    Note = "Full support load" },
                new ScenarioEvent { AtSec = 50, Action = ScenarioAction.AmbientAir, Value = 45, RampSec = 30,
                                    Note = "Heatwave  -  ambient to 45  degC" },
                new ScenarioEvent { AtSec = 110, Action = ScenarioAction.Ancillary, Id = "a2-op1", Mode = "Off" },
                new ScenarioEvent { AtSec = 110, Action = ScenarioAction.Ancillary, Id = "a2-op2", Mode = "Off",
                                    Note = "Oil pumps Off  -  bearings/oil heat" },
            })
            .ToList(),
    };

    /// <summary>Commissioning script shared by every startup scenario  -  mirrors
    /// OM 3/6.1. This is a pragmatic "make the unit start" choreography, not an
    /// exhaustive safety commission: oil/coolant pumps, fans, and the main DC
    /// busbar are closed early so the run-up actually accelerates (startup is
    /// gated on lube oil minimum run-up, OM §5).</summary>
    private static List<ScenarioEvent> Commission() => new()
    {
        new ScenarioEvent { AtSec = 2, Action = ScenarioAction.Breaker, Id = "maindc", Flag = true,
                            Note = "Close Main DC" },
        new ScenarioEvent { AtSec = 3, Action = ScenarioAction.Breaker, Id = "auxac", Flag = true },
        new ScenarioEvent { AtSec = 4, Action = ScenarioAction.Ancillary, Id = "a2-op1", Mode = "On" },
        new ScenarioEvent { AtSec = 4, Action = ScenarioAction.Ancillary, Id = "a2-op2", Mode = "On" },
        new ScenarioEvent { AtSec = 4, Action = ScenarioAction.Ancillary, Id = "a3-cpA", Mode = "On" },
        new ScenarioEvent { AtSec = 4, Action = ScenarioAction.Ancillary, Id = "a3-cpB", Mode = "On" },
        new ScenarioEvent { AtSec = 4, Action = ScenarioAction.Ancillary, Id = "b2-fanA", Mode = "On" },
        new ScenarioEvent { AtSec = 4, Action = ScenarioAction.Ancillary, Id = "b2-fanB", Mode = "On" },
        new ScenarioEvent { AtSec = 4, Action = ScenarioAction.Ancillary, Id = "a2-ohtr", Mode = "On",
                            Note = "Lube + coolant + DC fans + oil heater on" },
        new ScenarioEvent { AtSec = 6, Action = ScenarioAction.Mode, Id = "startup", Mode = "Override",
                            Note = "Begin run-up (gated on warm oil)" },
        new ScenarioEvent { AtSec = 8, Action = ScenarioAction.AutoSync, Flag = true },
    };

    public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

    /// <summary>
    /// A JSON literal null throws rather than returning null. Properties absent from the JSON keep
    /// their initial values (0.05 s tick, 120 s duration).
    /// </summary>
    public static Scenario FromJson(string json) =>
        JsonSerializer.Deserialize<Scenario>(json, JsonOpts)
        ?? throw new InvalidOperationException("Scenario JSON deserialised to null.");

    public void Save(string path) => File.WriteAllText(path, ToJson());

    public static Scenario Load(string path) => FromJson(File.ReadAllText(path));

    /// <summary>
    /// Names are camelCase, nulls are omitted and enums are written by name, so an event reads like
    /// {"atSec": 60, "action": "GridFreq", "value": 49.3}.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}

/// <summary>Drives a <see cref="SolbenexSimulator"/> off a <see cref="Scenario"/> of
/// time-stamped events, one fixed-timestep tick at a time, so a session can be
/// reproduced deterministically.</summary>
public sealed class ScenarioRunner
{
    private readonly SolbenexSimulator _sim;
    private readonly Scenario _scenario;
    private readonly Queue<ScenarioEvent> _pending;

    private double _clock;

    // Active ramps  -  applied each tick until they finish, independent of the
    // once-only event queue. Only the most recently issued ramp per channel
    // matters (a new one simply replaces the old).
    private bool _freqRamping;
    /// <summary>
    /// Each channel holds at most one ramp: its start value, its target, and the absolute clock
    /// times of its start and end.
    /// </summary>
    private double _freqStart, _freqTarget, _freqRampStart, _freqRampEnd;
    private bool _voltRamping;
    private double _voltStart, _voltTarget, _voltRampStart, _voltRampEnd;
    private bool _ambRamping;
    private double _ambStart, _ambTarget, _ambRampStart, _ambRampEnd;

    public ScenarioRunner(SolbenexSimulator sim, Scenario scenario)
    {
        _sim = sim;
        _scenario = scenario;
        // OrderBy is a stable sort, so events sharing an AtSec fire in their authored order within
        // one tick, e.g. coolant pump A before B. The queue is filled once, so later edits to
        // scenario.Events do not reach this runner.
        _pending = new Queue<ScenarioEvent>(scenario.Events.OrderBy(e => e.AtSec));

        if (scenario.QuickStart)
        {
            // Shorten the commissioning lags for short recorded clips: skip the
            // lube warmup wait, and quicken the run-up so the unit
            // reaches full speed quickly.
            sim.State.OilTempC = Math.Max(sim.State.OilTempC, sim.Config.Lube.MinRunupOilTempC + 20);
            // These write into the simulator's own Config, so the quicker run-up stays in force
            // for that simulator after this runner is done.
            sim.Config.DcDrive.MaxAccelRpmPerSec = 300;
            sim.Config.Shaft.RunupRimAccelMps2 = 50;
        }
    }

    public double ClockSec => _clock;
    /// <summary>
    /// With the default 0.05 s tick and 120 s duration this is about 2400 ticks. The final tick may
    /// pass DurationSec by less than one tick.
    /// </summary>
    public bool Finished => _clock >= _scenario.DurationSec;

    public Scenario Scenario => _scenario;

    /// <summary>
    /// Advance by exactly one tick: fire any events now due, apply any active
    /// ramps, then step the simulator. Separate from <see cref="RunAll"/> so a
    /// host driving its own loop can advance one tick at a time.
    /// </summary>
    public SolbenexFrame Advance()
    {
        double dt = _scenario.TickSec;
        // The clock moves before events are checked. An event at AtSec 0 fires on the first tick,
        // and an event between ticks fires on the first tick at or after it. As a running sum of
        // TickSec, the clock can sit a hair off exact multiples.
        _clock += dt;

        while (_pending.Count > 0 && _pending.Peek().AtSec <= _clock)
            Apply(_pending.Dequeue());

        if (_freqRamping)
        {
            // Fraction of the ramp elapsed. A ramp begun this tick gives t = 0 and writes its
            // start value, so change shows from the next tick. A 2 s ramp at 0.05 s ticks lands on
            // target after 40 ticks. The 1e-6 floor keeps the divisor positive.
            double t = (_clock - _freqRampStart) / Math.Max(1e-6, _freqRampEnd - _freqRampStart);
            _sim.GridFrequencyHz = SimMath.Lerp(_freqStart, _freqTarget, Math.Clamp(t, 0, 1));
            // The clamp puts the last write exactly on the target before the ramp is dropped.
            if (t >= 1) _freqRamping = false;
        }
        if (_voltRamping)
        {
            double t = (_clock - _voltRampStart) / Math.Max(1e-6, _voltRampEnd - _voltRampStart);
            _sim.GridVoltagePu = SimMath.Lerp(_voltStart, _voltTarget, Math.Clamp(t, 0, 1));
            if (t >= 1) _voltRamping = false;
        }
        if (_ambRamping)
        {
            double t = (_clock - _ambRampStart) / Math.Max(1e-6, _ambRampEnd - _ambRampStart);
            _sim.AmbientAirTempC = SimMath.Lerp(_ambStart, _ambTarget, Math.Clamp(t, 0, 1));
            if (t >= 1) _ambRamping = false;
        }

        // All of this tick's inputs are set before Step, so fired events and ramp writes act in
        // this same step.
        return _sim.Step(dt);
    }

    /// <summary>Run the whole scenario to completion, calling
    /// <paramref name="onFrame"/> after every tick with the telemetry frame (its
    /// <see cref="SolbenexFrame.Aux"/> already carries every auxiliary readout the
    /// dashboard reads).</summary>
    public void RunAll(Action<SolbenexFrame>? onFrame = null)
    {
        while (!Finished)
        {
            SolbenexFrame f = Advance();
            onFrame?.Invoke(f);
        }
    }

    private void Apply(ScenarioEvent e)
    {
        // Null fields fall back to defaults: empty Id, Flag false (open or disarm), Mode Auto and
        // Value 0. A Setpoint event without a Value therefore drives that setpoint to 0. Actions
        // not listed here are ignored.
        switch (e.Action)
        {
            case ScenarioAction.Breaker:
                _sim.SetBreaker(e.Id ?? "", e.Flag ?? false);
                break;
            case ScenarioAction.Mode:
                _sim.SetMode(e.Id ?? "", e.Mode ?? "Auto");
                break;
            case ScenarioAction.Setpoint:
                _sim.SetSetpoint(e.Id ?? "", e.Value ?? 0);
                break;
            case ScenarioAction.Ancillary:
                _sim.SetAncillary(e.Id ?? "", e.Mode ?? "Auto");
                break;
            case ScenarioAction.AutoSync:
                _sim.ArmAutoSync(e.Flag ?? false);
                break;
            case ScenarioAction.ResetTrip:
                _sim.ResetTrip();
                break;
            case ScenarioAction.EStop:
                _sim.EmergencyStop();
                break;
            case ScenarioAction.GridFreq:
                // A missing Value ramps to the current reading. With no RampSec, this freezes an
                // active ramp where it stands.
                StartFreqRamp(e.Value ?? _sim.GridFrequencyHz, e.RampSec ?? 0);
                break;
            case ScenarioAction.GridVoltage:
                StartVoltRamp(e.Value ?? _sim.GridVoltagePu, e.RampSec ?? 0);
                break;
            case ScenarioAction.AmbientAir:
                StartAmbRamp(e.Value ?? _sim.AmbientAirTempC, e.RampSec ?? 0);
                break;
        }
    }

    private void StartAmbRamp(double target, double rampSec)
    {
        if (rampSec <= 0)
        {
            _sim.AmbientAirTempC = target;
            _ambRamping = false;
            return;
        }
        _ambStart = _sim.AmbientAirTempC; _ambTarget = target;
        _ambRampStart = _clock; _ambRampEnd = _clock + rampSec;
        _ambRamping = true;
    }

    private void StartFreqRamp(double target, double rampSec)
    {
        // A zero, negative or missing ramp time writes the target at once and cancels any ramp in
        // progress. Otherwise the new ramp starts from the present value, not the old target, so
        // replacing a ramp midway causes no jump.
        if (rampSec <= 0) { _sim.GridFrequencyHz = target; _freqRamping = false; return; }
        _freqStart = _sim.GridFrequencyHz; _freqTarget = target;
        _freqRampStart = _clock; _freqRampEnd = _clock + rampSec;
        _freqRamping = true;
    }

    private void StartVoltRamp(double target, double rampSec)
    {
        if (rampSec <= 0) { _sim.GridVoltagePu = target; _voltRamping = false; return; }
        _voltStart = _sim.GridVoltagePu; _voltTarget = target;
        _voltRampStart = _clock; _voltRampEnd = _clock + rampSec;
        _voltRamping = true;
    }
}
