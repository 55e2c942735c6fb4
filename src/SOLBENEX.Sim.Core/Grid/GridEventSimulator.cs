/*
 * Simulates a grid frequency disturbance twice on one aggregated swing-equation model, once
 * without and once with the unit's fast power response, and compares the two. Run sizes the power
 * imbalance from the event's target RoCoF, allocates the output arrays and calls RunOne for each
 * case. RunOne steps the model with explicit Euler integration and fills the arrays in place. Run
 * then reduces the series to nadir, peak RoCoF and peak unit power.
 */
using SOLBENEX.Sim.Core.Configuration;
using SOLBENEX.Sim.Core.Engine;

namespace SOLBENEX.Sim.Core.Grid;

public static class GridEventSimulator
{
    public static GridEventResult Run(
        GridModel grid,
        GridEvent ev,
        SolbenexUnitConfig unit,
        double durationSec = 30,
        double stepSec = 0.005)
    {
        var f0 = grid.NominalHz;
        var sBase = grid.SystemBaseMw;
        var h = grid.InertiaHSec;

        // Inverts the swing equation so the first step hits the target RoCoF. Example: -0.5 Hz/s,
        // H 4.5 s, 200 MW and 50 Hz give an 18 MW loss; a positive RoCoF gives a negative loss,
        // meaning a surplus.
        var pLoss = -ev.TargetRocofHzPerSec * 2 * h * sBase / f0;

        // 30 s at 5 ms gives 6001 samples; there are at least two, so PeakRocof always has one
        // difference to take.
        var steps = Math.Max(2, (int)Math.Round(durationSec / stepSec) + 1);
        var time = new double[steps];
        var freqNo = new double[steps];
        var freqYes = new double[steps];
        var pSolbenex = new double[steps];

        // Both runs write identical values into time; only the second run fills pSolbenex.
        RunOne(grid, unit, pLoss, durationSec, stepSec, false, time, freqNo, null);
        RunOne(grid, unit, pLoss, durationSec, stepSec, true, time, freqYes, pSolbenex);

        var isUf = ev.TargetRocofHzPerSec < 0;
        // A negative RoCoF event is under-frequency, so its extreme is the minimum; otherwise it
        // is the maximum.
        var nadirNo = isUf ? Min(freqNo) : Max(freqNo);
        var nadirYes = isUf ? Min(freqYes) : Max(freqYes);

        return new GridEventResult
        {
            EventKey = ev.Key,
            EventName = ev.Name,
            Description = ev.Description,
            SystemBaseMw = sBase,
            UnitNameplateMw = unit.EffectiveNameplateMw,
            DisturbanceMw = Math.Abs(pLoss),
            NominalHz = f0,
            DurationSec = durationSec,
            StepSec = stepSec,
            TimeSec = time,
            FreqWithoutHz = freqNo,
            FreqWithHz = freqYes,
            SolbenexPowerMw = pSolbenex,
            NadirWithoutHz = nadirNo,
            NadirWithHz = nadirYes,
            PeakRocofWithoutHzPerSec = PeakRocof(freqNo, stepSec),
            PeakRocofWithHzPerSec = PeakRocof(freqYes, stepSec),
            PeakSolbenexMw = isUf ? Max(pSolbenex) : MaxAbs(pSolbenex)
        };
    }

    private static void RunOne(
        GridModel grid,
        SolbenexUnitConfig unit,
        double pLossMw,
        double durationSec,
        double dt,
        bool withSolbenex,
        double[] time,
        double[] freq,
        double[]? pSolbenexOut)
    {
        var f0 = grid.NominalHz;
        var sBase = grid.SystemBaseMw;
        var h = grid.InertiaHSec;
        // These floors keep the divisions below away from zero.
        var rDroop = Math.Max(0.001, grid.GovernorDroopPu);
        var tauGov = Math.Max(0.001, grid.GovernorTimeConstantSec);
        var dCoef = grid.DampingD;

        var pRatedW = unit.EffectiveNameplateMw * 1e6;
        var pGenW = unit.GenHead.RatedMva * 1e6;
        var hGen = unit.GenHead.InertiaConstantHSec;
        var leanIn = Math.Max(0.1, unit.AcTopology.LeanIn);
        // Dividing by leanIn narrows the droop band, so a larger leanIn raises both the droop gain
        // and the inertia term.
        var nDroopHz = Math.Max(0.01, unit.AcTopology.DroopHz / leanIn);
        var rampPuPerSec = unit.DcDrive.CurrentRiseRatePuPerSec;

        double deltaF = 0;
        double pGovState = 0;
        double pSolbenexW = 0;
        double dfDt = 0;

        int steps = time.Length;
        for (int i = 0; i < steps; i++)
        {
            var t = i * dt;
            time[i] = t;
            // Samples are stored before the update, so index 0 is nominal frequency and recorded
            // unit power trails the state by one step.
            freq[i] = f0 + deltaF;

            if (pSolbenexOut != null) pSolbenexOut[i] = pSolbenexW / 1e6;

            var pGovTarget = -(deltaF / f0) / rDroop * sBase;
            // The governor follows its droop target through a first-order lag; the step fraction
            // is capped at 1 so a large dt cannot overshoot.
            pGovState += (pGovTarget - pGovState) * Math.Min(1.0, dt / tauGov);

            double pTarget = 0;
            if (withSolbenex)
            {
                // Synthetic inertia uses the previous step's df/dt, scaled by generator inertia
                // and leanIn; power is in watts here.
                var pFip = -(2.0 * hGen * pGenW / f0) * dfDt * leanIn;
                var pDroop = -(pRatedW / nDroopHz) * deltaF;
                pTarget = Math.Clamp(pFip + pDroop, -pRatedW, pRatedW);
                // The target is clamped to rated power, then each step's change is limited to the
                // ramp rate times rated power.
                var maxStep = rampPuPerSec * pRatedW * dt;
                pSolbenexW = SimMath.RateLimit(pSolbenexW, pTarget, maxStep);
            }

            // Net surplus in MW; damping acts on the per-unit frequency deviation over the system
            // base.
            var pNet = -pLossMw + pGovState + (pSolbenexW / 1e6) - dCoef * sBase * (deltaF / f0);
            dfDt = f0 / (2 * h * sBase) * pNet;
            deltaF += dfDt * dt;
        }
    }

    /// <summary>
    /// Arrays passed here hold at least two samples, so the sentinel start values are replaced.
    /// </summary>
    private static double Min(double[] a) { double m = double.MaxValue; foreach (var v in a) if (v < m) m = v; return m; }
    private static double Max(double[] a) { double m = double.MinValue; foreach (var v in a) if (v > m) m = v; return m; }
    private static double MaxAbs(double[] a) { double m = 0; foreach (var v in a) if (Math.Abs(v) > m) m = Math.Abs(v); return m; }
    private static double PeakRocof(double[] freq, double dt)
    {
        double m = 0;
        for (int i = 1; i < freq.Length; i++)
        {
            // Backward difference between consecutive samples, magnitude only.
            var r = Math.Abs(freq[i] - freq[i - 1]) / dt;
            if (r > m) m = r;
        }
        return m;
    }
}
