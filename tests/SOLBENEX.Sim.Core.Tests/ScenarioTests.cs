/*
 * Runs scripted scenarios on a cold, dark unit through ScenarioRunner, which owns the clock and
 * fires each event at its time. The tests cover a QuickStart run with a frequency surge, the JSON
 * round trip, events listed out of order, and linear ramps of grid frequency, grid voltage and
 * ambient air.
 */
namespace SOLBENEX.Sim.Core.Tests;

using SOLBENEX.Sim.Core.Engine;
using SOLBENEX.Sim.Core.Scenario;
using SOLBENEX.Sim.Core.Telemetry;

public class ScenarioTests
{
    private static (SolbenexSimulator Sim, ScenarioRunner Runner) Start(Scenario scenario)
    {
        var sim = TestUnit.NewSimulator();
        return (sim, new ScenarioRunner(sim, scenario));
    }

    [Fact]
    public void QuickStartSurgeScenarioRunsUpAndRidesTheDip()
    {
        var (sim, runner) = Start(Scenario.StartupThenSurge());
        var frames = new List<SolbenexFrame>();
        // RunAll passes every frame to the callback until the scenario's duration ends.
        runner.RunAll(frames.Add);

        Assert.True(runner.Finished);
        // QuickStart skips the oil warm-up, so the unit is Online within 60 s; a cold start waits
        // more than 300 s.
        Assert.True(frames.First(f => f.State == "Online").ClockSec < 60, "QuickStart skips the oil warm-up");
        Assert.Equal(49.30, frames.First(f => f.ClockSec >= 63).FreqHz, 6);
        Assert.Equal("Online", frames[^1].State);
        Assert.Equal(50.00, frames[^1].FreqHz, 6);
        // The first breaker event is the scripted main DC close, due at about 2 s.
        var closeDc = sim.EventsAfter(0).First(e => e.Category == "BREAKER");
        Assert.InRange(closeDc.ClockSec, 1.9, 2.05);
    }

    [Fact]
    public void ScenarioJsonRoundTripKeepsTheEvents()
    {
        var scenario = Scenario.CoolantLossTrip();
        var json = scenario.ToJson();
        var back = Scenario.FromJson(json);

        // Actions are written as text under camel-case keys.
        Assert.Contains("\"action\": \"Ancillary\"", json);
        // Events are compared element by element, so every field must survive the round trip.
        Assert.Equal(scenario.Events, back.Events);
        Assert.Equal(scenario.QuickStart, back.QuickStart);
        Assert.Equal(scenario.DurationSec, back.DurationSec);
    }

    [Fact]
    public void EventsGivenOutOfOrderFireInTimeOrder()
    {
        // Listed close-after-open but timed open-after-close; the runner must fire them in time
        // order, so main DC ends open.
        var (sim, runner) = Start(new Scenario
        {
            DurationSec = 3,
            Events =
            [
                new ScenarioEvent { AtSec = 2, Action = ScenarioAction.Breaker, Id = "maindc", Flag = false },
                new ScenarioEvent { AtSec = 1, Action = ScenarioAction.Breaker, Id = "maindc", Flag = true },
            ],
        });
        runner.RunAll();

        Assert.False(sim.State.MainDcClosed);
        Assert.Equal(["MAINDC CLOSE accepted", "MAINDC OPEN accepted"],
                     sim.EventsAfter(0).Where(e => e.Category == "BREAKER").Select(e => e.Message));
    }

    [Fact]
    public void RampsPassMidwayAtHalfTimeAndReachTheirTargets()
    {
        var (sim, runner) = Start(new Scenario
        {
            DurationSec = 12,
            Events =
            [
                new ScenarioEvent { AtSec = 1, Action = ScenarioAction.GridFreq, Value = 49, RampSec = 10 },
                new ScenarioEvent { AtSec = 1, Action = ScenarioAction.GridVoltage, Value = 0.9, RampSec = 10 },
                new ScenarioEvent { AtSec = 1, Action = ScenarioAction.AmbientAir, Value = 41, RampSec = 10 },
            ],
        });
        while (runner.ClockSec < 6 - 1e-9) runner.Advance();
        // Each ramp starts at 1 s and lasts 10 s, so at 6 s it is halfway. Frequency 50 → 49 reads
        // 49.5, voltage 1 → 0.9 reads 0.95, and air from 21 toward 41 °C reads 31 °C. The 1e-9
        // margin absorbs rounding in the summed clock steps.
        Assert.Equal(49.5, sim.GridFrequencyHz, 0.01);
        Assert.Equal(0.95, sim.GridVoltagePu, 0.001);
        Assert.Equal(31, sim.AmbientAirTempC, 0.1);

        runner.RunAll();
        // Once the ramps end, every value holds its target exactly.
        Assert.Equal(49, sim.GridFrequencyHz, 6);
        Assert.Equal(0.9, sim.GridVoltagePu, 6);
        Assert.Equal(41, sim.AmbientAirTempC, 6);
    }
}
