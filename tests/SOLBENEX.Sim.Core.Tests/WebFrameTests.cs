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
        var aux = Assert.IsType<Dictionary<string, object?>>(web["aux"]);
        Assert.Equal(frame.Aux.OilTempC, aux["oilTempC"]);
        Assert.Equal(frame.Aux.AnyWarning, aux["anyWarning"]);
    }
}
