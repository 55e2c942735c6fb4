using System.ComponentModel.DataAnnotations;

namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>
/// Site environment — a temperate preset vs a cold preset (TSG Burbo footnote comments). The same
/// physical machine with a much colder coolant: startability per AMIE007 is a *preset
/// qualification condition* (ESN; re = Re0at20C·(1+α·ΔT)). <c>Ambient</c> = air inlet temp. Field &amp;
/// armature windings derate with copper resistance (19.2 °C copper floor); gearbox, bearings and
/// the coolant reservoir never run cooler than water inlet (10 °C).
/// </summary>
public sealed class EnvironmentConfig
{
    public string SiteName { get; set; } = "Temperate";
    /// <summary>
    /// Air inlet temperature in °C, set independently of the coolant value below.
    /// </summary>
    [Range(-40, 60)] public double AmbientAirTempC { get; set; } = 21;
    /// <summary>
    /// Water inlet in °C. Nothing here ties it to the air temperature, and the Range allows down to
    /// −10 °C.
    /// </summary>
    [Range(-10, 45)] public double CoolingWaterInletC { get; set; } = 18;
}
