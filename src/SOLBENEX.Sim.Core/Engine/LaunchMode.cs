namespace SOLBENEX.Sim.Core.Engine;

/// <summary>How the unit is started: from rest, idling, synchronised to the grid, or already
/// connected and supporting the grid.</summary>
public enum LaunchMode { ColdAndDark, Idle, Synchronised, Supporting }
