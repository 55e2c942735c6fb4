// Runs one scenario, or one grid-event study, of the SOLBENEX engine from the command line.
using System.Text.Json;
using SOLBENEX.Sim.Core.Configuration;
using SOLBENEX.Sim.Core.Engine;
using SOLBENEX.Sim.Core.Grid;
using SOLBENEX.Sim.Core.Scenario;
using SOLBENEX.Sim.Core.Telemetry;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: RunScenario <NormalStartup|StartupThenSurge|CoolantLossTrip|HeatwaveCoolingLoss|scenario.json> [unit.json]"
                            + " | RunScenario grid <key> [unit.json]");
    return 1;
}

var study = args[0] == "grid";
// The unit config path follows the mode arguments: index 2 for a grid study (grid, key, path),
// otherwise index 1; if it is absent, the built-in default is used.
var unitPath = args.ElementAtOrDefault(study ? 2 : 1);
var config = unitPath is null ? SolbenexUnitConfig.Default10Mw() : SolbenexUnitConfig.Load(unitPath);

if (study)
{
    // A missing key is passed as an empty string; if Find returns no event, the known keys are
    // printed and the program exits with 1.
    var ev = GridEventLibrary.Find(args.ElementAtOrDefault(1) ?? "");
    if (ev is null)
    {
        Console.Error.WriteLine("unknown grid event; known: " + string.Join(", ", GridEventLibrary.All.Select(e => e.Key)));
        return 1;
    }
    var r = GridEventSimulator.Run(GridModel.ForUnit(config), ev, config);
    Console.WriteLine($"{r.EventName}: disturbance {r.DisturbanceMw:F1} MW, nadir {r.NadirWithoutHz:F3} -> {r.NadirWithHz:F3} Hz, "
                      + $"peak RoCoF {r.PeakRocofWithoutHzPerSec:F3} -> {r.PeakRocofWithHzPerSec:F3} Hz/s, peak unit {r.PeakSolbenexMw:F1} MW");
    return 0;
}

// Any name other than the four built-ins is loaded as a scenario file path.
var scenario = args[0] switch
{
    "NormalStartup" => Scenario.NormalStartup(),
    "StartupThenSurge" => Scenario.StartupThenSurge(),
    "CoolantLossTrip" => Scenario.CoolantLossTrip(),
    "HeatwaveCoolingLoss" => Scenario.HeatwaveCoolingLoss(),
    var path => Scenario.Load(path),
};

var sim = new SolbenexSimulator(config);
SolbenexFrame? last = null, printed = null;
var nextPrintSec = 0.0;
void Print(SolbenexFrame f)
{
    Console.WriteLine(JsonSerializer.Serialize(WebFrame.From(f, config.AcTopology.PhaseCount)));
    printed = f;
}

new ScenarioRunner(sim, scenario).RunAll(f =>
{
    last = f;
    // Frames print once the clock reaches the threshold; the 1e-9 slack still catches a clock just
    // under it. With frames every 0.5 s, those at 0, 10 and 20 s print.
    if (f.ClockSec < nextPrintSec - 1e-9) return;
    Print(f);
    // The threshold steps from its old value rather than from this frame's clock, so after a gap
    // each frame prints until the threshold catches up.
    nextPrintSec += 10;
});
// The final frame is also printed unless it was the last one already printed.
if (last is not null && last != printed) Print(last);

foreach (var e in sim.EventsAfter(0))
    Console.WriteLine($"{e.ClockSec,8:F1} s  {e.Severity,-5}  {e.Category,-10}  {e.Message}");
return 0;
