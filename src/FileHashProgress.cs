/*
 * Bytes hashed of total, plus cache-hit and waiting flags.
 */
namespace FindOrbGui;

internal sealed record FileHashProgress(long Completed, long Total,
    bool Cached, bool Waiting);
