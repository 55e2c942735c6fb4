/*
 * Holds the aggregate power-system parameters for the frequency simulation, with defaults for a 50
 * Hz, 200 MW system.
 */
using SOLBENEX.Sim.Core.Configuration;

namespace SOLBENEX.Sim.Core.Grid;

public sealed class GridModel
{
    public double NominalHz { get; set; } = 50.0;
    public double SystemBaseMw { get; set; } = 200.0;
    public double InertiaHSec { get; set; } = 4.5;
    public double DampingD { get; set; } = 1.0;
    public double GovernorDroopPu { get; set; } = 0.05;
    public double GovernorTimeConstantSec { get; set; } = 8.0;

    public static GridModel ForUnit(SolbenexUnitConfig cfg, double systemMultiple = 20.0)
    {
        return new GridModel
        {
            NominalHz = cfg.AcTopology.GridNominalHz,
            SystemBaseMw = Math.Max(1.0, cfg.EffectiveNameplateMw * systemMultiple)
        };
    }
}
