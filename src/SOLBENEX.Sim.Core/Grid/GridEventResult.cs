/*
 * Immutable record of one simulated grid disturbance, holding the scenario settings, the time
 * series with and without the unit's response, and summary peaks.
 */
namespace SOLBENEX.Sim.Core.Grid;

public sealed record GridEventResult
{
    public required string EventKey { get; init; }
    public required string EventName { get; init; }
    public required string Description { get; init; }

    public double SystemBaseMw { get; init; }
    public double UnitNameplateMw { get; init; }
    public double DisturbanceMw { get; init; }
    public double NominalHz { get; init; }
    public double DurationSec { get; init; }
    public double StepSec { get; init; }

    /// <summary>
    /// All four arrays share one index per time step; unit power is in MW.
    /// </summary>
    public double[] TimeSec { get; init; } = Array.Empty<double>();
    public double[] FreqWithoutHz { get; init; } = Array.Empty<double>();
    public double[] FreqWithHz { get; init; } = Array.Empty<double>();
    public double[] SolbenexPowerMw { get; init; } = Array.Empty<double>();

    public double NadirWithoutHz { get; init; }
    public double NadirWithHz { get; init; }
    /// <summary>
    /// Positive when the response moves the extreme toward nominal: an under-frequency nadir below
    /// nominal uses with minus without, otherwise without minus with.
    /// </summary>
    public double NadirImprovementHz =>
        NadirWithoutHz < NominalHz
            ? NadirWithHz - NadirWithoutHz
            : NadirWithoutHz - NadirWithHz;
    public double PeakRocofWithoutHzPerSec { get; init; }
    public double PeakRocofWithHzPerSec { get; init; }
    public double PeakSolbenexMw { get; init; }
}
