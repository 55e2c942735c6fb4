/*
 * Walks a cold, dark unit through a full start. It closes the DC and aux breakers, turns on every
 * ancillary, forces Override start-up and arms auto-sync. The unit must pass through each state
 * once, in order, then export what the load setpoint asks. The theory leaves out one run-up
 * precondition at a time and checks that the unit stays Stopped with a message naming it.
 */
using SOLBENEX.Sim.Core.Engine;

namespace SOLBENEX.Sim.Core.Tests;

public class StartupTests
{
    private static readonly string[] Ancillaries = ["a2-op1", "a2-op2", "a3-cpA", "a3-cpB", "b2-fanA", "b2-fanB", "a2-ohtr"];

    [Fact]
    public void ColdAndDarkStartReachesOnlineAndExportFollowsLoad()
    {
        var sim = TestUnit.NewSimulator();
        sim.SetBreaker("maindc", true);
        sim.SetBreaker("auxac", true);
        foreach (var id in Ancillaries) sim.SetAncillary(id, "On");
        sim.SetMode("startup", "Override");
        sim.ArmAutoSync(true);

        var states = new List<string>();
        var frame = TestUnit.Run(sim, 1500, f =>
        {
            if (states.LastOrDefault() != f.State) states.Add(f.State);
            // A state count of 2 means the unit has just entered SpinningUp; oil must already be
            // at the run-up minimum.
            if (f.State == "SpinningUp" && states.Count == 2)
                Assert.True(sim.State.OilTempC >= sim.Config.Lube.MinRunupOilTempC);
            return f.State == "Online";
        });

        Assert.Equal(["Stopped", "SpinningUp", "Synchronising", "Online"], states);
        Assert.True(frame.MainAcClosed);
        Assert.True(frame.ClockSec > 300, "the run-up waited for the oil to warm");

        sim.SetSetpoint("loadpercent", 50);
        frame = TestUnit.Run(sim, 5);
        Assert.InRange(frame.PacW, 4.9e6, 5.1e6);
    }

    [Theory]
    [InlineData(false, "a2-op1,a3-cpA", "Main DC breaker open")]
    [InlineData(true, "a3-cpA", "no lube-oil pump")]
    [InlineData(true, "a2-op1", "no coolant pump")]
    [InlineData(true, "a2-op1,a3-cpA", "warming")]
    public void RunUpGateHoldsStoppedAndSaysWhy(bool mainDc, string pumps, string reason)
    {
        var sim = TestUnit.NewSimulator();
        sim.SetBreaker("maindc", mainDc);
        sim.SetBreaker("auxac", true);
        foreach (var id in pumps.Split(',')) sim.SetAncillary(id, "On");
        sim.SetMode("startup", "Override");

        // With main DC and both pumps present, the unit is still held, because cold oil reports
        // warming.
        var frame = TestUnit.Run(sim, 2);

        Assert.Equal("Stopped", frame.State);
        Assert.Contains(reason, sim.State.LastInterlockMessage);
    }
}
