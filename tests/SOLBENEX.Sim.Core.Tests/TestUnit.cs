using SOLBENEX.Sim.Core.Configuration;
using SOLBENEX.Sim.Core.Engine;
using SOLBENEX.Sim.Core.Telemetry;

namespace SOLBENEX.Sim.Core.Tests;

/// <summary>Builds simulators the way the program does, on a fixed start time.</summary>
internal static class TestUnit
{
    /// <summary>
    /// A fixed start keeps sun position and timestamps repeatable.
    /// </summary>
    public static readonly DateTime StartUtc = new(2026, 6, 21, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>A default unit, cold and dark, or launched in <paramref name="mode"/>.</summary>
    public static SolbenexSimulator NewSimulator(LaunchMode? mode = null)
    {
        var sim = new SolbenexSimulator(SolbenexUnitConfig.Default10Mw(), null, StartUtc);
        if (mode is { } launch) sim.ApplyLaunchMode(launch);
        return sim;
    }

    /// <summary>Steps in one-second calls until <paramref name="until"/> holds or the time runs out.</summary>
    public static SolbenexFrame Run(SolbenexSimulator sim, double seconds, Func<SolbenexFrame, bool>? until = null)
    {
        // The first step uses the default size, so a frame exists even for zero seconds. Run(sim,
        // 2) then takes at most two 1 s steps.
        var frame = sim.Step(SolbenexSimulator.DefaultStepSec);
        // The condition is checked before each step, so a frame that already satisfies it stops
        // the run.
        for (double t = 0; t < seconds && until?.Invoke(frame) != true; t += 1)
            frame = sim.Step(1);
        return frame;
    }
}
