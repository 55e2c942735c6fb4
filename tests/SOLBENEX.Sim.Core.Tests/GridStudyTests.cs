/*
 * Runs each library grid event through GridEventSimulator twice, once without and once with the
 * unit. The test checks that the unit keeps the frequency extreme closer to nominal. It also
 * checks that the reported improvement is the difference of the two deviations. For a frequency
 * rise, the field named nadir holds the maximum rather than the minimum.
 */
using SOLBENEX.Sim.Core.Configuration;
using SOLBENEX.Sim.Core.Grid;

namespace SOLBENEX.Sim.Core.Tests;

public class GridStudyTests
{
    private static readonly SolbenexUnitConfig Unit = SolbenexUnitConfig.Default10Mw();

    [Fact]
    public void EveryEventsNadirIsNearerNominalWithTheUnit()
    {
        Assert.Equal(6, GridEventLibrary.All.Count);
        foreach (var ev in GridEventLibrary.All)
        {
            var r = GridEventSimulator.Run(GridModel.ForUnit(Unit), ev, Unit);
            Assert.True(Math.Abs(r.NadirWithHz - r.NominalHz) < Math.Abs(r.NadirWithoutHz - r.NominalHz), ev.Key);
            // The improvement is compared to 9 decimals; for example, deviations of 0.80 Hz and
            // 0.55 Hz must give exactly 0.25 Hz.
            Assert.Equal(Math.Abs(r.NadirWithoutHz - r.NominalHz) - Math.Abs(r.NadirWithHz - r.NominalHz), r.NadirImprovementHz, 9);
            Assert.True(r.PeakSolbenexMw > 0, ev.Key);
        }
    }

    [Fact]
    public void UnderFrequencyReportsTheMinimumAndOverFrequencyTheMaximum()
    {
        var dip = GridEventSimulator.Run(GridModel.ForUnit(Unit), GridEventLibrary.Find("gentrip")!, Unit);
        Assert.Equal(dip.FreqWithoutHz.Min(), dip.NadirWithoutHz);
        Assert.Equal(dip.FreqWithHz.Min(), dip.NadirWithHz);
        Assert.True(dip.NadirWithoutHz < 50);

        var rise = GridEventSimulator.Run(GridModel.ForUnit(Unit), GridEventLibrary.Find("loadshed")!, Unit);
        // For the load-shed rise, the nadir fields hold each trace's maximum.
        Assert.Equal(rise.FreqWithoutHz.Max(), rise.NadirWithoutHz);
        Assert.Equal(rise.FreqWithHz.Max(), rise.NadirWithHz);
        Assert.True(rise.NadirWithoutHz > 50);
    }

    [Fact]
    public void FindIgnoresCaseAndUnknownKeysGiveNull()
    {
        // Lookup ignores case, so the mixed-case key finds the lower-case entry.
        Assert.Equal("hellsangel", GridEventLibrary.Find("HellsAngel")?.Key);
        Assert.Null(GridEventLibrary.Find("nosuch"));
    }
}
