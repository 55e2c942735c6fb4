/*
 * Runs one simulator on a render-priority dispatcher timer, advancing it by one DefaultStepSec
 * step per tick. Each tick plays sound cues by comparing the new frame with the previous one, then
 * publishes the frame and drains new events into a newest-first log. It also samples every fifth
 * frame into capped history lists and rebuilds six chart models from them every tenth tick.
 * Operator commands call the simulator directly and only turn its interlock result into Message;
 * their effects appear in later frames. LaunchInMode and Rebuild swap in a new simulator and reset
 * the event sequence, log and history with it, since those all describe the old instance.
 */
namespace SOLBENEX.Sim.Wpf;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Threading;
using SOLBENEX.Sim.Core.Configuration;
using SOLBENEX.Sim.Core.Engine;
using SOLBENEX.Sim.Core.Telemetry;
using SOLBENEX.Sim.Wpf.Audio;

/// <summary>
/// Small MVVM view-model wrapping the <see cref="SolbenexSimulator"/>. A <see
/// cref="DispatcherTimer"/> advances the engine in real time; raw commands just
/// call the simulator and the next tick's frame carries the result back to the UI.
/// </summary>
public sealed class UnitViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Its enabled state is the only record of whether the simulation is running; Running reads and
    /// writes it directly.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Not readonly because LaunchInMode and Rebuild replace it; every property that reads through
    /// it must be re-announced when that happens.
    /// </summary>
    private SolbenexSimulator _sim;
    private SolbenexFrame _frame;
    private string? _message;

    // Sound / alarm-cue edge detection.
    private string _prevState = "Stopped";
    private bool _prevLock;
    private bool _prevWarn;
    /// <summary>
    /// Seconds of simulated time since the last warning sound while a warning stays active; reset
    /// each time the sound plays.
    /// </summary>
    private double _warnTimer;

    public SoundBank Sound { get; } = new();

    // History for the trend charts.
    private readonly List<double> _ht = new(), _hf = new(), _hgf = new(),
        _hpac = new(), _hpdc = new(), _hstat = new(), _hoil = new(), _hbear = new(), _hdc = new(), _hiner = new(), _hvib = new(),
        _hpsol = new(), _hpbatt = new(), _hsoc = new(), _hrocof = new();
    /// <summary>
    /// Counts ticks from zero, so the first tick both records a history sample and rebuilds the
    /// charts.
    /// </summary>
    private int _tickN;
    /// <summary>
    /// Each history list keeps at most 600 samples, so with one sample every five ticks the charts
    /// span the latest 3000 ticks.
    /// </summary>
    private const int HistCap = 600;

    // The event log, fed by SolbenexSimulator.EventsAfter() after each step.
    public ObservableCollection<SimEvent> Events { get; } = new();
    /// <summary>
    /// Highest event sequence number already pulled; passing it to EventsAfter keeps each event
    /// from entering the log twice. It is reset to 0 whenever the simulator is replaced.
    /// </summary>
    private long _lastEventSeq;

    public UnitViewModel(SolbenexUnitConfig? config = null)
    {
        // A null config falls back to the 10 MW default.
        _sim = new SolbenexSimulator(config ?? SolbenexUnitConfig.Default10Mw(), null, DateTime.UtcNow);
        // One step up front makes Frame non-null before the first timer tick, so bindings have
        // data immediately.
        _frame = _sim.Step(SolbenexSimulator.DefaultStepSec);

        // The tick interval equals the step size, so simulated time tracks wall time only while
        // ticks arrive on schedule.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromSeconds(SolbenexSimulator.DefaultStepSec) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    public SolbenexUnitConfig Config => _sim.Config;

    public SolbenexFrame Frame { get => _frame; private set { _frame = value; OnPropertyChanged(); } }

    public string? Message { get => _message; private set { _message = value; OnPropertyChanged(); } }

    /// <summary>
    /// Stopping the timer freezes the simulation because steps only happen in Tick; starting it
    /// resumes from the same state.
    /// </summary>
    public bool Running
    {
        get => _timer.IsEnabled;
        set { if (value) _timer.Start(); else _timer.Stop(); OnPropertyChanged(); }
    }

    public double GridFrequencyHz
    {
        // Exposes the engine's grid test controls to the UI, so an operator can
        // inject a frequency/voltage event and watch the unit's response.
        get => _sim.GridFrequencyHz;
        // Written straight to the simulator and picked up on its next step; the property change
        // only refreshes bindings.
        set { _sim.GridFrequencyHz = value; OnPropertyChanged(); }
    }

    public double GridVoltagePu
    {
        get => _sim.GridVoltagePu;
        set { _sim.GridVoltagePu = value; OnPropertyChanged(); }
    }

    /// <summary>Ambient air temperature (deg C) - the site temperature the derate curve responds to.</summary>
    public double AmbientAirTempC
    {
        get => _sim.AmbientAirTempC;
        set { _sim.AmbientAirTempC = value; OnPropertyChanged(); }
    }

    /// <summary>BESS cooling water inlet temperature (deg C) - sets the chiller's operating point.</summary>
    public double CoolingWaterInletC
    {
        get => _sim.CoolingWaterInletC;
        set { _sim.CoolingWaterInletC = value; OnPropertyChanged(); }
    }

    public bool Muted { get => Sound.Muted; set { Sound.Muted = value; OnPropertyChanged(); } }

    public double MasterVolume { get => Sound.MasterVolume; set { Sound.MasterVolume = value; OnPropertyChanged(); } }

    // --- tick & sound cues ---

    private void Tick()
    {
        // Every tick advances by exactly DefaultStepSec whatever time really elapsed, so a late
        // tick slows simulated time instead of taking a larger step.
        var frame = _sim.Step(SolbenexSimulator.DefaultStepSec);
        Cue(frame);
        Frame = frame;
        PullEvents();
        // For example, ticks 0, 5 and 10 record samples while ticks 0, 10 and 20 rebuild, so every
        // rebuild follows a fresh sample.
        if (_tickN % 5 == 0) RecordHistory(frame);   // 4 Hz is plenty for the trend charts
        if (_tickN % 10 == 0) RebuildTrendCharts();  // rebuild charts at ~2 Hz
        _tickN++;
    }

    /// <summary>
    /// Drains any new events from the simulator's ring buffer and prepends them to
    /// the log (newest first), capped to a sensible length.
    /// </summary>
    private void PullEvents()
    {
        // Each event is inserted at index 0, so the last one yielded ends up at the top of the
        // log.
        foreach (var e in _sim.EventsAfter(_lastEventSeq))
        {
            Events.Insert(0, e);
            // Keeps the maximum rather than the last Seq seen, so the order in which events arrive
            // cannot move the cursor backwards.
            if (e.Seq > _lastEventSeq) _lastEventSeq = e.Seq;
        }
        while (Events.Count > 250) Events.RemoveAt(Events.Count - 1);
    }

    /// <summary>
    /// Clears only the visible log; _lastEventSeq is kept, so cleared events are not pulled again.
    /// </summary>
    public void ClearEvents() => Events.Clear();

    private void RecordHistory(SolbenexFrame f)
    {
        // All lists are pushed together on every sample, so they stay the same length and
        // index-aligned with the time list _ht. Once a list is over the cap, the oldest sample is
        // dropped.
        void Push(List<double> l, double v) { l.Add(v); if (l.Count > HistCap) l.RemoveAt(0); }
        Push(_ht, f.ClockSec);
        Push(_hf, f.FreqHz);
        // Records the grid frequency the operator has set, not a value from the frame.
        Push(_hgf, GridFrequencyHz);
        // Watts are divided by 1e6 so the power charts plot MW.
        Push(_hpac, f.PacW / 1e6);
        Push(_hpdc, f.PdcInW / 1e6);
        Push(_hstat, f.Aux.GenTempC);
        Push(_hoil, f.Aux.OilTempC);
        Push(_hbear, f.Aux.BearingATempC);
        Push(_hdc, f.Aux.DcBusTempC);
        Push(_hiner, f.InertiaGvas);
        Push(_hvib, f.VibrationMmS);
        Push(_hpsol, f.PsolW / 1e6);
        // Sign encodes direction: 2e6 W while discharging becomes -2 MW, and the same while
        // charging becomes +2 MW.
        Push(_hpbatt, (f.BessCharging ? f.PbattW : -f.PbattW) / 1e6); // +charge / -discharge
        Push(_hsoc, f.SoCPct);
        Push(_hrocof, f.RocofHzPerSec);
    }

    public void ClearTrends()
    {
        // Clears every list together so they stay aligned, then rebuilds at once so the charts
        // show empty rather than stale lines.
        foreach (var l in new[] { _ht, _hf, _hgf, _hpac, _hpdc, _hstat, _hoil, _hbear, _hdc, _hiner, _hvib,
                                  _hpsol, _hpbatt, _hsoc, _hrocof })
            l.Clear();
        RebuildTrendCharts();
    }

    // Chart models, rebuilt on a cooldown. Reassigning a property is what makes the
    // WPF binding push the new object down into the chart.
    public Controls.ChartModel? FreqChart { get; private set { field = value; OnPropertyChanged(); } }
    public Controls.ChartModel? PowerChart { get; private set { field = value; OnPropertyChanged(); } }
    public Controls.ChartModel? ThermalChart { get; private set { field = value; OnPropertyChanged(); } }
    public Controls.ChartModel? FlowChart { get; private set { field = value; OnPropertyChanged(); } }
    public Controls.ChartModel? SocChart { get; private set { field = value; OnPropertyChanged(); } }
    public Controls.ChartModel? RocofChart { get; private set { field = value; OnPropertyChanged(); } }

    private void RebuildTrendCharts()
    {
        // Every series shares this one time snapshot; ToArray copies the lists, so later samples
        // never change a chart that has already been published.
        var t = _ht.ToArray();
        // The nominal frequency from the config gives the reference line and its label, formatted
        // without decimals, e.g. "50 Hz".
        var nom = Config.AcTopology.GridNominalHz;
        FreqChart = new Controls.ChartModel { Title = "Frequency (Hz)", YLabel = "Hz",
            Series = new[] {
                new Controls.ChartSeries { Name = "Unit f", Color = CFreq, X = t, Y = _hf.ToArray() },
                new Controls.ChartSeries { Name = "Grid f", Color = CGrid, X = t, Y = _hgf.ToArray(), Dashed = true } },
            RefLines = new[] { new Controls.ChartRefLine(nom, CRef, $"{nom:0} Hz") } };

        // The lower bound is pinned at 0 MW.
        PowerChart = new Controls.ChartModel { Title = "Power (MW)", YLabel = "MW", YMin = 0,
            Series = new[] {
                new Controls.ChartSeries { Name = "AC export", Color = CExport, X = t, Y = _hpac.ToArray() },
                new Controls.ChartSeries { Name = "DC draw", Color = CDc, X = t, Y = _hpdc.ToArray() } } };

        // Each trip line uses the same colour as the temperature it guards, so stator and oil
        // limits pair visually with their series.
        var p = Config.Protection;
        ThermalChart = new Controls.ChartModel { Title = "Temperatures ( degC)", YLabel = " degC",
            Series = new[] {
                new Controls.ChartSeries { Name = "Stator", Color = CStator, X = t, Y = _hstat.ToArray() },
                new Controls.ChartSeries { Name = "Oil", Color = COil, X = t, Y = _hoil.ToArray() },
                new Controls.ChartSeries { Name = "Bearing", Color = CBear, X = t, Y = _hbear.ToArray() },
                new Controls.ChartSeries { Name = "DC bus", Color = CDcT, X = t, Y = _hdc.ToArray() } },
            RefLines = new[] { new Controls.ChartRefLine(p.StatorTripC, CStator, "stator trip"),
                               new Controls.ChartRefLine(p.OilTripC, COil, "oil trip") } };

        // The zero line separates battery charging (above) from discharging (below), matching the
        // sign applied in RecordHistory.
        FlowChart = new Controls.ChartModel { Title = "Power flow (MW)", YLabel = "MW",
            Series = new[] {
                new Controls.ChartSeries { Name = "AC export", Color = CExport, X = t, Y = _hpac.ToArray() },
                new Controls.ChartSeries { Name = "DC draw", Color = CDc, X = t, Y = _hpdc.ToArray() },
                new Controls.ChartSeries { Name = "Solar", Color = CSol, X = t, Y = _hpsol.ToArray() },
                new Controls.ChartSeries { Name = "Battery +/-", Color = CBatt, X = t, Y = _hpbatt.ToArray() } },
            RefLines = new[] { new Controls.ChartRefLine(0, CRef) } };

        // Fixed 0 to 100 scale, with a floor marker at 5 % and a full marker at 100 %.
        SocChart = new Controls.ChartModel { Title = "BESS state of charge (%)", YLabel = "%", YMin = 0, YMax = 100,
            Series = new[] { new Controls.ChartSeries { Name = "SoC", Color = CSoc, X = t, Y = _hsoc.ToArray() } },
            RefLines = new[] { new Controls.ChartRefLine(5, CStator, "floor"), new Controls.ChartRefLine(100, CRef, "full") } };

        // Lines at plus and minus 1 Hz/s mark the loss-of-mains RoCoF band around zero.
        RocofChart = new Controls.ChartModel { Title = "RoCoF (Hz/s)", YLabel = "Hz/s",
            Series = new[] { new Controls.ChartSeries { Name = "df/dt", Color = CRocof, X = t, Y = _hrocof.ToArray() } },
            RefLines = new[] { new Controls.ChartRefLine(0, CRef), new Controls.ChartRefLine(1, CDc, "+1 Hz/s LoM"),
                               new Controls.ChartRefLine(-1, CDc, "-1 Hz/s LoM") } };
    }

    // Series colours.
    private static readonly Color CFreq = Color.FromRgb(56, 189, 248);
    private static readonly Color CGrid = Color.FromRgb(148, 163, 184);
    private static readonly Color CExport = Color.FromRgb(34, 197, 94);
    private static readonly Color CDc = Color.FromRgb(245, 158, 11);
    private static readonly Color CStator = Color.FromRgb(239, 68, 68);
    private static readonly Color COil = Color.FromRgb(245, 158, 11);
    private static readonly Color CBear = Color.FromRgb(56, 189, 248);
    private static readonly Color CDcT = Color.FromRgb(167, 139, 250);
    private static readonly Color CRef = Color.FromRgb(100, 116, 139);
    private static readonly Color CSol = Color.FromRgb(250, 204, 21);
    private static readonly Color CBatt = Color.FromRgb(45, 212, 191);
    private static readonly Color CSoc = Color.FromRgb(52, 211, 153);
    private static readonly Color CRocof = Color.FromRgb(244, 114, 182);

    /// <summary>
    /// Grid-event study: for one event, run the unit WITHOUT and WITH grid-forming BESS
    /// through identical disturbances and plot frequency + summarise the measured delta
    /// (frequency nadir, RoCoF, SOLBENEX power).
    /// Backed by the shared <see cref="Core.Grid.GridEventSimulator"/>.
    /// </summary>
    public Controls.ChartModel? NadirChart { get; private set { field = value; OnPropertyChanged(); } }
    /// <summary>
    /// Holds a placeholder until the first RunGridEvent replaces it.
    /// </summary>
    public string GridStudySummary { get; private set { field = value; OnPropertyChanged(); } }
        = "Run an event to compare the frequency nadir with and without the SOLBENEX in the disturbance.";

    /// <summary>Runs one standard grid event, study on vs study off, through the shared library.</summary>
    public void RunGridEvent(string key)
    {
        // An unknown key returns silently: no Message is set and the chart and summary keep their
        // previous values.
        var ev = Core.Grid.GridEventLibrary.Find(key);
        if (ev is null) return;
        // Built from the current Config only; the live simulator's state and grid test settings
        // are not used by this study.
        var grid = Core.Grid.GridModel.ForUnit(Config, 20);
        var r = Core.Grid.GridEventSimulator.Run(grid, ev, Config, 30, 0.005);

        NadirChart = new Controls.ChartModel
        {
            Title = $"{r.EventName}  -  frequency nadir   (system {grid.SystemBaseMw:0} MW, deltaP {r.DisturbanceMw:0.0} MW)",
            YLabel = "Hz",
            Series =
            [
                new Controls.ChartSeries { Name = "Without SOLBENEX", Color = CStator, X = r.TimeSec,
                    Y = r.FreqWithoutHz, Dashed = true },
                new Controls.ChartSeries { Name = "With SOLBENEX", Color = CExport, X = r.TimeSec,
                    Y = r.FreqWithHz },
            ],
            RefLines =
            [
                new Controls.ChartRefLine(r.NominalHz, CRef, $"{r.NominalHz:0} Hz"),
                new Controls.ChartRefLine(49.2, CDc, "49.2 Hz nadir guard"),
            ],
        };
        // The difference is given an explicit "+" when it is not negative: nadir 49.100 without
        // and 49.350 with gives "(+0.250 Hz)", while a drop shows its own minus sign.
        GridStudySummary =
            $"{r.EventName}: nadir {r.NadirWithoutHz:0.000} -> {r.NadirWithHz:0.000} Hz " +
            $"({(r.NadirWithHz - r.NadirWithoutHz >= 0 ? "+" : "")}{r.NadirWithHz - r.NadirWithoutHz:0.000} Hz), " +
            $"RoCoF {r.PeakRocofWithoutHzPerSec:0.00}->{r.PeakRocofWithHzPerSec:0.00} Hz/s, " +
            $"peak SOLBENEX {r.PeakSolbenexMw:0.0} MW.";
    }

    private void Cue(SolbenexFrame f)
    {
        // Any state change makes a sound: entering "Tripped" plays the trip sound, and every other
        // change, including leaving Tripped, plays the breaker thunk.
        if (f.State != _prevState)
        {
            if (f.State == "Tripped") Sound.Trip(); else Sound.BreakerThunk();
            _prevState = f.State;
        }

        // Plays only on the rising edge of synchro lock, not on every locked frame.
        if (f.SynchroLocked && !_prevLock) Sound.Lock();
        _prevLock = f.SynchroLocked;

        if (f.Aux.AnyWarning)
        {
            // A new warning sounds immediately, then repeats every 6 s of simulated time while any
            // warning stays active; clearing and re-raising restarts the cycle.
            if (!_prevWarn) { Sound.Warn(); _warnTimer = 0; }
            else
            {
                _warnTimer += SolbenexSimulator.DefaultStepSec;
                if (_warnTimer >= 6.0) { Sound.Warn(); _warnTimer = 0; }
            }
        }
        _prevWarn = f.Aux.AnyWarning;

        // The hum follows shaft speed relative to the configured synchronous speed.
        Sound.UpdateHum(f.ShaftRpm, _sim.Config.SynchronousShaftRpm);
    }

    // --- commands ---

    public void Breaker(string id, bool closed) => Report(_sim.SetBreaker(id, closed));

    /// <summary>
    /// Mode, setpoint and ancillary commands all pass their result through Report, so a blocked
    /// request shows its reason and nothing else changes here.
    /// </summary>
    public void Mode(string control, string mode) => Report(_sim.SetMode(control, mode));

    public void Setpoint(string key, double value) => Report(_sim.SetSetpoint(key, value));

    public void Ancillary(string id, string value) => Report(_sim.SetAncillary(id, value));

    public void ArmAutoSync(bool armed) => Report(_sim.ArmAutoSync(armed));

    /// <summary>Operator self-reset for a drop-off trip; leaves the BESS offline.</summary>
    public void ResetTrip() => Report(_sim.ResetTrip());

    /// <summary>E-stop: open everything and shed the load so the unit can drop off.</summary>
    public void EmergencyStop() => Report(_sim.EmergencyStop());

    /// <summary>Operating-mode-selector launch (OM 5): start the unit already running.</summary>
    public void LaunchInMode(LaunchMode mode)
    {
        // The new simulator keeps only the config; all running state is discarded. The launch mode
        // is applied before the first Step so that frame already reflects it.
        _sim = new SolbenexSimulator(_sim.Config, null, DateTime.UtcNow);
        _sim.ApplyLaunchMode(mode);

        // Event cursor, log and trends are reset together because they describe the discarded
        // simulator.
        _lastEventSeq = 0;
        Events.Clear();
        ClearTrends();
        Frame = _sim.Step(SolbenexSimulator.DefaultStepSec);
        // Forces the timer on even if it was paused; Rebuild leaves Running as it was.
        Running = true;
        // These getters read through _sim, which has just changed, so bindings must be told to
        // re-read them.
        OnPropertyChanged(nameof(Config));
        OnPropertyChanged(nameof(GridFrequencyHz));
        OnPropertyChanged(nameof(GridVoltagePu));
        OnPropertyChanged(nameof(AmbientAirTempC));
        OnPropertyChanged(nameof(CoolingWaterInletC));
        Message = $"Launched in {mode} mode (OM 5)  -  skipped the cold start.";
    }

    /// <summary>String overload for views that name the mode.</summary>
    public void LaunchInMode(string modeName)
    {
        // Names that do not parse to a LaunchMode are ignored without any message.
        if (Enum.TryParse<LaunchMode>(modeName, out var mode)) LaunchInMode(mode);
    }

    /// <summary>Rebuild with a new configuration (e.g. switching signal source).</summary>
    public void Rebuild(SolbenexUnitConfig config)
    {
        // Same reset as LaunchInMode but with a new config and no launch mode, and the timer's
        // running state is left alone.
        _sim = new SolbenexSimulator(config, null, DateTime.UtcNow);
        _lastEventSeq = 0;
        Events.Clear();
        ClearTrends();
        Frame = _sim.Step(SolbenexSimulator.DefaultStepSec);
        OnPropertyChanged(nameof(Config));
        OnPropertyChanged(nameof(GridFrequencyHz));
        OnPropertyChanged(nameof(GridVoltagePu));
        OnPropertyChanged(nameof(AmbientAirTempC));
        OnPropertyChanged(nameof(CoolingWaterInletC));
        Message = "Engine rebuilt from configuration.";
    }

    private void Report(InterlockResult r)
    {
        // A blocked result shows its reason with a leading space. Otherwise the simulator's last
        // interlock message, if any, replaces Message; with neither, the previous Message stays.
        if (!r.Ok && r.BlockedBy != null) { Message = " " + r.BlockedBy; return; }
        if (_sim.State.LastInterlockMessage is { } m) Message = m;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this without
    /// arguments.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? n = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
