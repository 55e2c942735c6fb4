/*
 * Saves a changed default configuration to a temporary file and loads it back. The test checks the
 * changed values, the enum written as its name, and the same JSON as the saved object.
 */
using SOLBENEX.Sim.Core.Configuration;

namespace SOLBENEX.Sim.Core.Tests;

public class UnitConfigTests
{
    [Fact]
    public void SavedConfigLoadsBackWithEveryValueAndEnumsAsText()
    {
        var config = SolbenexUnitConfig.Default10Mw();
        config.Protection.ResetLockoutSec = 42;
        config.DcSource.Source = DcSource.Bess;
        config.AcTopology.PhaseCount = 1;
        var path = Path.GetTempFileName();
        try
        {
            config.Save(path);
            // The DC source enum appears in the file as its name under a camel-case key.
            Assert.Contains("\"source\": \"Bess\"", File.ReadAllText(path));
            var loaded = SolbenexUnitConfig.Load(path);
            Assert.Equal(42, loaded.Protection.ResetLockoutSec);
            Assert.Equal(DcSource.Bess, loaded.DcSource.Source);
            Assert.Equal(1, loaded.AcTopology.PhaseCount);
            Assert.Equal(config.ToJson(), loaded.ToJson());
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// A JSON document holding only null must throw rather than yield a null configuration.
    /// </summary>
    [Fact]
    public void NullJsonIsRefused()
        => Assert.Throws<InvalidOperationException>(() => SolbenexUnitConfig.FromJson("null"));
}
