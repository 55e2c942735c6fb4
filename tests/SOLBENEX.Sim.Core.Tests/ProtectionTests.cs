/*
 * Checks the protection layer on a running unit. A fault must persist for its sustain time before
 * it trips, and any clearing restarts that timer. A trip opens all four breakers. ResetTrip is
 * refused until the lockout ends and then returns the unit to Stopped with no trip reason. The
 * tests also cover RoCoF trips, over-current rated against the phase voltage on a single-phase
 * unit, and fault timers that stay idle unless the unit is Online.
 */
using SOLBENEX.Sim.Core.Configuration;
using SOLBENEX.Sim.Core.Engine;

namespace SOLBENEX.Sim.Core.Tests;

public class ProtectionTests
{
    [Fact]
    public void SustainedFaultTripsAndResetWaitsForTheLockout()
    {
        var sim = TestUnit.NewSimulator(LaunchMode.Synchronised);
        sim.GridFrequencyHz = 46;   // below the 47 Hz band, which trips after 1 s

        // The step from 50 to 46 Hz is a large jump, but after 0.4 s neither the RoCoF nor the
        // band timer has run out.
        Assert.Equal("Online", sim.Step(0.4).State);   // short of the 0.5 s RoCoF sustain for the jump
        var frame = sim.Step(1);
        Assert.Equal("Tripped", frame.State);
        Assert.Contains("outside 47-52 Hz band", frame.TripReason);
        Assert.False(frame.MainDcClosed || frame.BusBreakerClosed || frame.MainAcClosed || frame.AuxAcClosed);

        sim.Step(30);
        // Thirty seconds after the trip, the reset is refused with the lockout's remaining time.
        Assert.Equal("ResetTrip: lockout active, 30 s remaining", sim.ResetTrip().BlockedBy);
        Assert.Equal("Tripped", sim.Step(0.05).State);

        // Another 30 s carries the unit past the lockout, so the reset is accepted.
        sim.Step(30);
        Assert.True(sim.ResetTrip().Ok);
        frame = sim.Step(0.05);
        Assert.Equal("Stopped", frame.State);
        Assert.Null(frame.TripReason);
        Assert.False(frame.MainDcClosed || frame.BusBreakerClosed || frame.MainAcClosed || frame.AuxAcClosed);
    }

    [Theory]
    [InlineData("frequency", 5, "Grid deltaf 1.50 Hz")]
    [InlineData("voltage", 2, "AC under-voltage 85 %")]
    [InlineData("coolant", 300, "Coolant flow alarm sustained")]
    public void FaultTripsOnlyOnceSustainedAndItsTimerRestartsWhenItClears(string fault, double sustainSec, string reason)
    {
        var sim = TestUnit.NewSimulator(LaunchMode.Synchronised);
        // Switches the chosen fault on or off: grid frequency 48.5 Hz (a 1.5 Hz deviation), grid
        // voltage 0.85 pu, or both coolant pumps stopped.
        void Fault(bool on)
        {
            switch (fault)
            {
                case "frequency": sim.GridFrequencyHz = on ? 48.5 : 50; break;
                case "voltage": sim.GridVoltagePu = on ? 0.85 : 1; break;
                default:
                    sim.SetAncillary("a3-cpA", on ? "Off" : "On");
                    sim.SetAncillary("a3-cpB", on ? "Off" : "On");
                    break;
            }
        }

        Fault(true);
        // For a 5 s sustain: fault for 4.5 s, clear for 0.1 s, then fault for 4.5 s more. That is
        // 9 s of fault in total yet no trip, which proves the clearing reset the timer. One more
        // second gives 5.5 s unbroken, and the unit trips.
        sim.Step(sustainSec - 0.5);
        Fault(false);
        sim.Step(0.1);
        Fault(true);
        Assert.Equal("Online", sim.Step(sustainSec - 0.5).State);

        var frame = sim.Step(1);
        Assert.Equal("Tripped", frame.State);
        Assert.Contains(reason, frame.TripReason);
    }

    [Fact]
    public void GridRampReadsItsRateAndASteepOneTripsOnRocof()
    {
        var sim = TestUnit.NewSimulator(LaunchMode.Synchronised);
        var frame = sim.Step(SolbenexSimulator.DefaultStepSec);
        for (int k = 1; frame.State == "Online" && k <= 20; k++)
        {
            // Lowers the grid frequency by 1.2 Hz/s of simulated time, so every Online frame must
            // read -1.2 Hz/s. The loop stops at the trip, or after 20 steps.
            sim.GridFrequencyHz = 50 - 1.2 * SolbenexSimulator.DefaultStepSec * k;
            frame = sim.Step(SolbenexSimulator.DefaultStepSec);
            if (frame.State == "Online") Assert.Equal(-1.2, frame.RocofHzPerSec, 6);
        }

        Assert.Equal("Tripped", frame.State);
        Assert.Contains("RoCoF -1.20 Hz/s", frame.TripReason);
    }

    [Fact]
    public void SinglePhaseOverCurrentIsRatedAgainstThePhaseVoltage()
    {
        var config = SolbenexUnitConfig.Default10Mw();
        config.AcTopology.PhaseCount = 1;
        // At 100 % load the unit delivers 10 MW on 8 MVA, or 1.25 times rated, so it must stay
        // Online and export about 10 MW.
        config.GenHead.RatedMva = 8;   // full load is 1.25 x rated, inside the 2 x trip
        var sim = new SolbenexSimulator(config, null, TestUnit.StartUtc);
        sim.ApplyLaunchMode(LaunchMode.Synchronised);
        sim.SetSetpoint("loadpercent", 100);

        var frame = TestUnit.Run(sim, 30);

        Assert.Equal("Online", frame.State);
        Assert.InRange(frame.PacW, 9.9e6, 10.1e6);
    }

    [Fact]
    public void SustainTimersRunOnlyWhileOnline()
    {
        var sim = TestUnit.NewSimulator(LaunchMode.Idle);
        // A frequency and a voltage that would both trip an Online unit leave an Idle unit Stopped
        // for 20 s.
        sim.GridFrequencyHz = 46;
        sim.GridVoltagePu = 0.5;

        Assert.Equal("Stopped", TestUnit.Run(sim, 20).State);
    }
}
