using System.ComponentModel.DataAnnotations;

namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>
/// The native DC generation the Main DC Breaker connects (TSG Burbo introduction; CWF2.2 §7.1).
/// </summary>
public sealed class DcSourceConfig
{
    /// <summary>
    /// Picks the branch in DcSourcePower and ServicesStacked. Only SolarNativeDc turns the
    /// latitude, longitude and cloud cover below into power.
    /// </summary>
    public DcSource Source { get; set; } = DcSource.SolarNativeDc;
    /// <summary>Solar string voltage (V) — bounds the drive's armature rating (DC supply &lt; machine rating).</summary>
    [Range(48, 5000)] public double StringVoltageV { get; set; } = 1400;

    // Site + solar inputs (CWF2.2 §7.1, ESN §8.2). The TSG solves these with PVOUT
    // (<c>Solar_Engineering/Solar_Resource_Pull</c>); the shaft is controlled by torque, not
    // reaction power, because solar output swings ~20x within a single rotor revolution.
    [Range(-90, 90)] public double LatitudeDeg { get; set; } = 52.45;
    /// <summary>
    /// East-positive. UTC is shifted by lon/15 hours to local mean solar time, so -0.09° is about
    /// 22 s behind UTC.
    /// </summary>
    [Range(-180, 180)] public double LongitudeDeg { get; set; } = -0.09;
    /// <summary>Fixed-tilt PV output derate for the deterministic diurnal/cloud model.</summary>
    [Range(0, 100)] public double CloudCoverPct { get; set; } = 35;

    /// <summary>MvDcCollection upstream PCC bus (V) — feeds the string-level DC/DC converter voltage (ESN §8.3).</summary>
    [Range(110, 132_000)] public double UpstreamVoltageV { get; set; } = 11_000;
}
