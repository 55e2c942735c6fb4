/*
 * Stateless numeric helpers for the simulation: ramp and lag smoothing of setpoints, seeded
 * pseudo-random offsets that repeat for the same seed, a rough sun-elevation and clear-sky
 * irradiance model, and an S-shaped battery voltage curve.
 */
using System;

namespace SOLBENEX.Sim.Core.Engine;

public static class SimMath
{
    public static readonly double Sqrt3 = Math.Sqrt(3.0);

    public static double Lerp(double a, double b, double t) => a + (b - a) * t;

    public static double RateLimit(double current, double target, double maxStep)
    {
        // A zero or negative step freezes the value instead of moving it toward the target.
        if (maxStep <= 0) return current;
        var delta = target - current;
        if (delta > maxStep) return current + maxStep;
        if (delta < -maxStep) return current - maxStep;
        return target;
    }

    public static double FirstOrderLag(double current, double target, double tauSec, double dtSec)
    {
        // Tiny or zero time constants snap straight to the target, and so does an alpha of 1 or
        // more, which would otherwise overshoot. Example: dt 0.1 s with tau 1 s closes 10% of the
        // gap.
        if (tauSec <= 1e-9) return target;
        var alpha = dtSec / tauSec;
        if (alpha >= 1.0) return target;
        return current + (target - current) * alpha;
    }

    public static double StableRandom(long seed)
    {
        unchecked
        {
            // Only the low 32 bits of the seed are used; the xor-shift and multiply rounds mix
            // them, and the unsigned result divided by uint.MaxValue lands in [0, 1].
            var h = (int)seed ^ (int)0xDEADBEEF;
            var a = h >>> 16;
            var b = (int)((h ^ a) * 0x45D9F3BL);
            var c = b >>> 16;
            var d = (int)((b ^ c) * 0x45D9F3BL);
            var e = d >>> 16;
            return (uint)(d ^ e) / (double)uint.MaxValue;
        }
    }

    /// <summary>
    /// Maps the [0, 1] value onto [-amplitude, amplitude].
    /// </summary>
    public static double StableOffset(long seed, double amplitude) =>
        (StableRandom(seed) - 0.5) * 2 * amplitude;

    public static double SolarElevationDeg(double lat, double lon, DateTime nowUtc)
    {
        DateTime local;
        // AddHours throws when the shifted time leaves the DateTime range, so the catch falls back
        // to the unshifted UTC time.
        try
        {
            local = nowUtc.AddHours(lon / 15.0);   // local mean solar time at the site
        }
        catch
        {
            local = nowUtc;
        }

        var year = new DateTime(local.Year, 1, 1);
        var dayOfYear = (int)Math.Floor((local - year).TotalDays);
        // Hour angle is zero at local noon and moves 15 degrees per hour away from it, e.g. 15:00
        // gives 45.
        var hourAngle = ((local.Hour + local.Minute / 60.0 + local.Second / 3600.0) - 12.0) * 15.0;
        var declination = 23.45 * Math.Sin((284 + dayOfYear) * 360.0 / 365.0 * Math.PI / 180.0);

        var latRad = lat * Math.PI / 180.0;
        var decRad = declination * Math.PI / 180.0;
        var haRad = hourAngle * Math.PI / 180.0;

        var sinEle = Math.Sin(latRad) * Math.Sin(decRad) + Math.Cos(latRad) * Math.Cos(decRad) * Math.Cos(haRad);
        // Clamping keeps rounding error from pushing the value outside the domain of Asin.
        return Math.Asin(Math.Clamp(sinEle, -1, 1)) * 180.0 / Math.PI;
    }

    public static double IrradianceWm2(double elevationDeg, double cloudPct)
    {
        if (elevationDeg <= 0) return 0;
        var base0 = 1000.0 * Math.Sin(elevationDeg * Math.PI / 180.0);
        // Cloud cover removes at most 75%: 0% gives a factor of 1 and 100% gives 0.25. A 30 degree
        // elevation under clear sky gives 500 W/m2.
        var cloudFactor = 1.0 - 0.75 * Math.Pow(cloudPct / 100.0, 3.4);
        return Math.Max(0, base0 * cloudFactor);
    }

    public static double BatteryVoltage(double socPct, double low, double full)
    {
        var s = Math.Clamp(socPct / 100.0, 0.0, 1.0);
        // Smoothstep curve: 50% charge gives the midpoint between low and full, with a flat slope
        // near empty and near full.
        return low + (full - low) * s * s * (3.0 - 2.0 * s);
    }
}
