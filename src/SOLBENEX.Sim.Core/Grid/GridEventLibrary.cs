namespace SOLBENEX.Sim.Core.Grid;

/// <summary>One of the six graded grid-event types from Operator's Manual §5.4,
/// each defined by a target grid RoCoF. A driver ramps grid frequency by that
/// RoCoF until trip (e.g. generator overspeed) or an operator reset.</summary>
public sealed record GridEvent
{
    /// <summary>Stable lookup key (used by the scenario runner / CLI).</summary>
    public required string Key { get; init; }

    public required string Name { get; init; }
    public required string Description { get; init; }

    /// <summary>Target rate of change of grid frequency, Hz/s.</summary>
    public required double TargetRocofHzPerSec { get; init; }
}

/// <summary>
/// The six graded grid events (Operator's Manual 5.4). Each is defined by a
/// grid RoCoF: a driver ramps grid frequency at that rate until the unit trips
/// (e.g. overspeed) or the operator resets.
/// </summary>
public static class GridEventLibrary
{
    /// <summary>
    /// The five negative rates are under-frequency events and grow in severity down the list; the
    /// one positive rate is over-frequency. At -0.05 Hz/s a 1 Hz fall takes 20 s, and at -0.90 Hz/s
    /// about 1.1 s.
    /// </summary>
    public static readonly IReadOnlyList<GridEvent> All =
    [
        new GridEvent { Key = "kiss",      Name = "The Kiss",
            TargetRocofHzPerSec = -0.05, Description = "A gentle dip (-0.05 Hz/s)  -  lean in harder, no downshift needed." },
        new GridEvent { Key = "breeze",    Name = "Light Breeze",
            TargetRocofHzPerSec = -0.15, Description = "A modest generation wobble (-0.15 Hz/s)." },
        new GridEvent { Key = "gentrip",   Name = "Generator Trip",
            TargetRocofHzPerSec = -0.30, Description = "A unit trips off the local system (-0.30 Hz/s)." },
        new GridEvent { Key = "hellsangel", Name = "The Hells Angel",
            TargetRocofHzPerSec = -0.60, Description = "A violent loss (-0.60 Hz/s)  -  inertia alone is insufficient, fight it." },
        new GridEvent { Key = "cascade",   Name = "Cascade Risk",
            TargetRocofHzPerSec = -0.90, Description = "A severe contingency (-0.90 Hz/s) approaching LoM/RoCoF trip limits." },
        new GridEvent { Key = "loadshed",  Name = "Load Rejection",
            TargetRocofHzPerSec = +0.40, Description = "A block of load is lost (+0.40 Hz/s)  -  over-frequency, absorb it." },
    ];

    /// <summary>
    /// The key match ignores case. An unknown or null key returns null, and with duplicate keys the
    /// first entry in All wins.
    /// </summary>
    public static GridEvent? Find(string key) =>
        All.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
}
