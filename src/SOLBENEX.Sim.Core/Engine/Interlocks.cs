/*
 * Carries the outcome of an interlock check: Ok when allowed, otherwise the reason it was blocked.
 */
namespace SOLBENEX.Sim.Core.Engine;

public readonly record struct InterlockResult(bool Ok, string? BlockedBy = null)
{
    public static InterlockResult Allow() => new(true);
    public static InterlockResult Block(string reason) => new(false, reason);
}
