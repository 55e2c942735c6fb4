/*
 * Checks how a frame becomes a WebFrame dictionary: camel-case keys, with Pac kept as is and aux
 * values nested. It also checks that solar elevation follows the configured site's longitude
 * rather than UTC noon.
 */
using SOLBENEX.Sim.Core.Configuration;
using SOLBENEX.Sim.Core.Engine;
using SOLBENEX.Sim.Core.Telemetry;

namespace SOLBENEX.Sim.Core.Tests;

public class WebFrameTests
{
    [Fact]
    public void WebFrameCarriesTheFramesValuesUnderCamelCaseKeysWithANestedAux()
    {
        var frame = TestUnit.NewSimulator(LaunchMode.Supporting).Step(1);

        var web = WebFrame.From(frame, 3);

        Assert.Equal(3, web["phaseCount"]);
        Assert.Equal("Online", web["state"]);
        Assert.Equal(frame.ShaftRpm, web["rpm"]);
        Assert.Equal(frame.PacW, web["Pac"]);
        Assert.Equal(frame.MainAcClosed, web["mainAcClosed"]);
        // Aux values are nested as their own dictionary under aux, not flattened.
        var aux = Assert.IsType<Dictionary<string, object?>>(web["aux"]);
        Assert.Equal(frame.Aux.OilTempC, aux["oilTempC"]);
        Assert.Equal(frame.Aux.AnyWarning, aux["anyWarning"]);
    }

    [Fact]
    public void SolarElevationFollowsTheSitesOwnNoon()
    {
        var config = SolbenexUnitConfig.Default10Mw();
        config.DcSource.LatitudeDeg = 40;
        // At 105° W the site sits 105 / 15 = 7 h behind UTC, so local solar noon falls near 19:00
        // UTC.
        config.DcSource.LongitudeDeg = -105;   // local solar noon near 19:00 UTC
        var noon = new SolbenexSimulator(config, null, new DateTime(2026, 6, 21, 19, 0, 0, DateTimeKind.Utc));

        // At solar noon, elevation = 90 − latitude + declination; with the 23.45° maximum
        // declination that gives 90 − 40 + 23.45 = 73.45°.
        Assert.Equal(90 - 40 + 23.45, noon.Step(SolbenexSimulator.DefaultStepSec).SolarElevationDeg, 0.5);
    }
}
