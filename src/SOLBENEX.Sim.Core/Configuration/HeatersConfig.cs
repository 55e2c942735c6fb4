using System.ComponentModel.DataAnnotations;

namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>
/// The pre-energization heater set (SOLBENEX Keadby commissioning report §3, PQI §3): a gearbox oil
/// heater held energized under *Off-Line — Locked* starts the sump tank up from blown (ambient)
/// oil; the heaters that stay live while the machine runs are the **armature winding** heater —
/// the only heating the DC-excited machine has (its field is excited) — and the **collector**
/// (brush) heater. Each is thermostat-gated on its own LV PSU, a score-4E protective function.
/// </summary>
public sealed class HeatersConfig
{
    /// <summary>
    /// Ratings in kW. A Range floor of 0 lets a unit without a given heater set it to zero. The
    /// five defaults total 72 kW, half of it the oil heater.
    /// </summary>
    [Range(0, 500)] public double OilHeaterKw { get; set; } = 36;
    [Range(0, 200)] public double AcStatorHeaterKw { get; set; } = 12;
    [Range(0, 200)] public double DcStatorHeaterKw { get; set; } = 8;
    [Range(0, 200)] public double GenHeaterKw { get; set; } = 6;
    [Range(0, 200)] public double GearboxHeaterKw { get; set; } = 10;
}
