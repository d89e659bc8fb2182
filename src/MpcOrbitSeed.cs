/*
 * Holds one parsed orbit: packed designation, Julian TT epoch and six-value state.
 */
namespace FindOrbGui;

internal sealed record MpcOrbitSeed(string PackedDesignation, double EpochTt, double[] State);
