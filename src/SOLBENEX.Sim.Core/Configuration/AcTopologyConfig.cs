using System.ComponentModel.DataAnnotations;

namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>
/// The terminal electrical system the generator is wired to (PQI IDF 2.2 PhaseCount / NominalLineVolts
/// semantics, TSG EG2.2-105 / EG2.2-998): a three-phase AC or a single-phase DC (earth return) source
/// have different line voltage and different coupling, so the WPA sync permissive — and the physics —
/// read the grid from here rather than hard-coding a three-phase line-to-line reference.
/// </summary>
public sealed class AcTopologyConfig
{
    /// <summary>1 = single-phase AC / DC, 3 = three-phase AC.</summary>
    [Range(1, 3)]
    public int PhaseCount { get; set; } = 3;

    /// <summary>Nominal terminal line-to-line volts (V) — the AVR setpoint reference. For a
    /// single-phase topology this is the phase-to-earth level the machine couples to.</summary>
    [Range(110, 36000)]
    public double PhaseToPhaseV { get; set; } = 11000;

    /// <summary>Nominal single-phase voltage to ground (V) — the modulated DC/AC link level for a
    /// single-phase topology. Ignored (informational) for a three-phase topology.</summary>
    [Range(55, 20000)]
    public double PhaseToGroundV { get; set; } = 6351;

    /// <summary>Nominal grid frequency (Hz) the local grid is modelled at.</summary>
    [Range(45, 65)]
    public double GridNominalHz { get; set; } = 50;

    /// <summary>Frequency droop (Hz at full prime-mover rate) — the self-regulation spring that lets
    /// the grid absorb a loss with only a small nadir (TSG Burbo). Deliberately small so a trip does
    /// not over-drop frequency and false-trip the under-frequency relay.</summary>
    [Range(0.01, 2.0)]
    public double DroopHz { get; set; } = 0.2;

    /// <summary>Sync window (WPA mode LEAN_TO_UNIT): target voltage / frequency as fractions of nominal
    /// while holding bus frequency slightly above nominal so reverse power develops on a trip (TSG Burbo).</summary>
    [Range(0.25, 4.0)]
    public double LeanIn { get; set; } = 1.0;
}
