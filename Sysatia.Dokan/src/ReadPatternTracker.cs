/*
 * Labels each completed read as contiguous with the previous one, noncontiguous, or unknown.
 * Callers call Begin before a read, Complete after it and End last; Complete needs its operation
 * to still be the only active one, so End must follow it.
 */
using Sysatia.Diagnostics;

namespace Sysatia.Dokan;

internal sealed class ReadPatternTracker(TimeProvider? clock = null)
{
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    private int active, overlapEpoch; private long? previousEnd; private long previousAt;
    internal Observation Begin()
    {
        var epoch = Volatile.Read(ref overlapEpoch);
        var overlapped = Interlocked.Increment(ref active) is not 1;
        if (overlapped) epoch = Interlocked.Increment(ref overlapEpoch);
        return new(epoch, overlapped);
    }

    // Une opération chevauchée ne prouve pas une série unique. Après recouvrement
    // puis retour à zéro, l'ordre réel entre les lectures tardives reste inconnu :
    // l'époque invalide les observations commencées hors fenêtre.
    internal ReadPattern Complete(Observation observation, long offset, int bytes, bool success)
    {
        var at = clock.GetTimestamp();
        // For example, if A begins alone and B begins before A completes, B is overlapped and the
        // epoch moves past A's, so both report Unknown and the history resets.
        if (!success || offset < 0 || bytes <= 0 || offset > long.MaxValue - bytes ||
            observation.Overlapped || observation.Epoch != Volatile.Read(ref overlapEpoch) ||
            Volatile.Read(ref active) is not 1)
        {
            previousEnd = null;
            return ReadPattern.Unknown;
        }
        // A 4096-byte read at 0, followed within 30 seconds by one at 4096, is Contiguous; the
        // first read after a reset or a longer gap is Unknown.
        var pattern = previousEnd is { } end && clock.GetElapsedTime(previousAt, at) is { } elapsed &&
                      elapsed >= TimeSpan.Zero && elapsed < TimeSpan.FromSeconds(30)
            ? end == offset ? ReadPattern.Contiguous : ReadPattern.Noncontiguous
            : ReadPattern.Unknown;
        previousEnd = offset + bytes; previousAt = at;
        return pattern;
    }

    internal void Forget() => previousEnd = null;

    internal void End() => Interlocked.Decrement(ref active);

    internal readonly record struct Observation(int Epoch, bool Overlapped);
}
