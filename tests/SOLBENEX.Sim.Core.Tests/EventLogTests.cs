/*
 * Checks the event log's sequence numbers: a pull after a known sequence returns only later
 * events, oldest first, and the log drops its oldest entries beyond 600.
 */
namespace SOLBENEX.Sim.Core.Tests;

public class EventLogTests
{
    [Fact]
    public void DeltaPullReturnsOnlyNewerEventsInOrder()
    {
        var sim = TestUnit.NewSimulator();
        var seen = sim.LatestEventSeq;
        sim.SetBreaker("maindc", true);
        sim.SetMode("startup", "Override");

        var fresh = sim.EventsAfter(seen);

        Assert.Equal(["BREAKER", "MODE"], fresh.Select(e => e.Category));
        Assert.Equal([seen + 1, seen + 2], fresh.Select(e => e.Seq));
        // Pulling after the latest sequence yields nothing.
        Assert.Empty(sim.EventsAfter(sim.LatestEventSeq));
        Assert.Equal(fresh, sim.RecentEvents(2));
    }

    [Fact]
    public void LogKeepsTheNewest600()
    {
        var sim = TestUnit.NewSimulator();
        for (var i = 0; i < 700; i++) sim.SetSetpoint("loadpercent", i);

        var all = sim.EventsAfter(0);

        Assert.Equal(600, all.Count);
        // The 600 kept entries run without gaps up to the newest one.
        Assert.Equal(sim.LatestEventSeq - 599, all[0].Seq);
        Assert.Equal(sim.LatestEventSeq, all[^1].Seq);
        // Asking for more recent events than the log holds returns the whole log.
        Assert.Equal(all, sim.RecentEvents(1000));
    }
}
