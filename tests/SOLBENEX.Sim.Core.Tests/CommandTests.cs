/*
 * Drives the simulator's command methods and checks their InterlockResult: whether the command was
 * accepted, and the reason when it was blocked. Refused commands also leave that reason in
 * LastInterlockMessage.
 */
using SOLBENEX.Sim.Core.Engine;

namespace SOLBENEX.Sim.Core.Tests;

public class CommandTests
{
    [Fact]
    public void MainAcClosesOnlyWhenSynchronisingWithMainDcClosedAndLocked()
    {
        var sim = TestUnit.NewSimulator(LaunchMode.Idle);
        // An Idle launch sits in Stopped, so the first gate reports the state.
        Assert.Contains("not Synchronising", sim.SetBreaker("mainac", true).BlockedBy);

        sim.SetMode("startup", "Override");
        // Steps for up to 600 s, stopping as soon as the unit reaches Synchronising.
        TestUnit.Run(sim, 600, f => f.State == "Synchronising");
        Assert.Contains("Synchroscope not locked", sim.SetBreaker("mainac", true).BlockedBy);

        // With main DC open, that reason is reported ahead of the synchroscope lock.
        sim.SetBreaker("maindc", false);
        Assert.Contains("Main DC breaker is open", sim.SetBreaker("mainac", true).BlockedBy);
        sim.SetBreaker("maindc", true);
        Assert.False(sim.State.MainAcClosed);

        // Against a machine near 50 Hz, a 0.02 Hz slip turns the phase angle once every 1 / 0.02 =
        // 50 s, so a 120 s run gives more than two passes through the lock window.
        sim.GridFrequencyHz = 50.02;   // a slight slip lets the phase drift into the window
        TestUnit.Run(sim, 120, f => f.SynchroLocked);
        Assert.True(sim.SetBreaker("mainac", true).Ok);
        Assert.Equal("Online", sim.Step(0.05).State);
    }

    [Fact]
    public void InvalidCommandsAreRefusedWithTheirReason()
    {
        var sim = TestUnit.NewSimulator();
        // Checks one refusal three ways: Ok is false, BlockedBy holds the exact text, and the
        // state keeps the same message.
        void Refused(InterlockResult result, string reason)
        {
            Assert.False(result.Ok);
            Assert.Equal(reason, result.BlockedBy);
            Assert.Equal(reason, sim.State.LastInterlockMessage);
        }

        Refused(sim.SetMode("avr", "Override"), "AVR: invalid mode Override");
        Refused(sim.SetMode("voltagecontrol", "On"), "VoltageControl: invalid mode On");
        Refused(sim.SetMode("speed", "Auto"), "unknown control: speed");
        Refused(sim.SetSetpoint("speed", 1), "unknown setpoint: speed");
        Refused(sim.SetBreaker("sync", true), "unknown breaker: sync");
        Refused(sim.SetAncillary(" ", "On"), "missing control id");
        Refused(sim.ResetTrip(), "ResetTrip: not tripped (state = Stopped)");

        Assert.True(sim.SetMode("voltagecontrol", "Offset").Ok);
        // An accepted command clears the message left by the last refusal.
        Assert.Null(sim.State.LastInterlockMessage);
        // An empty ancillary value is accepted and stored as Auto.
        Assert.True(sim.SetAncillary("a2-op1", "").Ok);
        Assert.Equal("Auto", sim.State.Ancillary["a2-op1"]);
    }

    [Fact]
    public void SetpointsAreClampedToTheirRanges()
    {
        var sim = TestUnit.NewSimulator();
        sim.SetSetpoint("loadpercent", 150);
        sim.SetSetpoint("avrsetpoint", 20_000);
        sim.SetSetpoint("voltageoffset", -2_000);
        sim.SetSetpoint("qsetpoint", -99);
        sim.SetSetpoint("powertarget", 50);
        sim.SetSetpoint("excitation", -5);

        // Each clamp shows one end of its range: load tops out at 100 %, the AVR setpoint at
        // 12,100 V, the offset at -550 V, Q at -20 Mvar, the power target at 11 MW, and excitation
        // at 0 %.
        Assert.Equal(100, sim.State.LoadPercent);
        Assert.Equal(12_100, sim.State.AvrSetpointV, 6);
        Assert.Equal(-550, sim.State.VoltageOffsetV, 6);
        Assert.Equal(-20, sim.State.QSetpointMvar);
        Assert.Equal(11, sim.State.PowerTargetMw, 6);
        Assert.Equal(0, sim.State.ExcitationPct);
    }

    [Fact]
    public void EmergencyStopOpensEveryBreakerAndTheShaftCoasts()
    {
        var sim = TestUnit.NewSimulator(LaunchMode.Synchronised);
        var before = sim.Step(0.05);

        Assert.True(sim.EmergencyStop().Ok);
        var after = TestUnit.Run(sim, 10);

        Assert.Equal("Stopped", after.State);
        Assert.False(after.MainDcClosed || after.BusBreakerClosed || after.MainAcClosed || after.AuxAcClosed);
        // After 10 s the shaft has slowed by at least 1 rpm but still turns at 1 rpm or more, so
        // it coasts down rather than stopping dead.
        Assert.InRange(after.ShaftRpm, 1, before.ShaftRpm - 1);
    }
}
