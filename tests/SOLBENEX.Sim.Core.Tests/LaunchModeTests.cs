/*
 * Starts one default unit in each launch mode and checks, after one second, its state, its
 * breakers and its level of shaft speed or export.
 */
using SOLBENEX.Sim.Core.Engine;

namespace SOLBENEX.Sim.Core.Tests;

public class LaunchModeTests
{
    [Fact]
    public void EachLaunchModeStartsTheUnitWhereItSays()
    {
        var cold = TestUnit.NewSimulator(LaunchMode.ColdAndDark).Step(1);
        Assert.Equal("Stopped", cold.State);
        Assert.False(cold.MainDcClosed);

        var idle = TestUnit.NewSimulator(LaunchMode.Idle);
        var frame = idle.Step(1);
        Assert.Equal("Stopped", frame.State);
        Assert.True(frame.MainDcClosed && frame.BusBreakerClosed && frame.AuxAcClosed && !frame.MainAcClosed);
        // Idle leaves the oil at least 9 °C above the run-up minimum, so an Override start spins
        // up within one second.
        Assert.True(idle.State.OilTempC >= idle.Config.Lube.MinRunupOilTempC + 9);
        idle.SetMode("startup", "Override");
        Assert.Equal("SpinningUp", idle.Step(1).State);

        frame = TestUnit.NewSimulator(LaunchMode.Synchronised).Step(1);
        Assert.Equal("Online", frame.State);
        Assert.True(frame.MainAcClosed);
        Assert.Equal(3000, frame.ShaftRpm, 1);
        // Synchronised closes main AC at 3000 rpm but exports nothing; Supporting exports about 5
        // MW.
        Assert.Equal(0, frame.PacW);

        frame = TestUnit.NewSimulator(LaunchMode.Supporting).Step(1);
        Assert.Equal("Online", frame.State);
        Assert.InRange(frame.PacW, 4.9e6, 5.1e6);
    }
}
