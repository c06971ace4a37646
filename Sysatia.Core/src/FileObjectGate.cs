/*
 * Serializes work on one file object, keyed by volume serial and file index, across threads. Each
 * id maps to a shared entry with a one-slot semaphore and a count of callers holding or waiting on
 * it. The count is raised under a global lock before waiting, and once it drops to zero the entry
 * is removed and its semaphore disposed. EnterPair locks two ids in a fixed order, so two callers
 * taking the same pair in opposite roles cannot deadlock.
 */
using System.Collections.Concurrent;

namespace Sysatia.Core;

internal readonly record struct FileObjectId(uint VolumeSerial, uint IndexHigh, uint IndexLow) : IEquatable<FileObjectId>
{
    internal static FileObjectId From(NativeFiles.Info info)
    {
        return new FileObjectId(info.VolumeSerial,
                                info.IndexHigh,
                                info.IndexLow);
    }

    internal static FileObjectId From(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        return From(NativeFiles.Information(handle));
    }
}

internal static class FileObjectGate
{
    private static readonly object index = new();
    private static readonly Dictionary<FileObjectId, Entry> entries = new();

    internal static Action<FileObjectId>? BeforeWaitForTest;

    internal static IDisposable Enter(FileObjectId id)
    {
        Entry entry;

        lock (index)
        {
            if (!entries.TryGetValue(id, out entry!))
            {
                entries.Add(id, entry = new Entry());
            }

            // The count is raised before waiting, so a concurrent ReleaseReference cannot dispose
            // the semaphore this caller is about to wait on.
            entry.Users++;
        }

        try
        {
            Volatile.Read(in BeforeWaitForTest)?.Invoke(id);
            entry.Semaphore.Wait();

            return new Lease(id, entry);
        }
        catch
        {
            // The semaphore was never acquired here, so only the reference is dropped.
            ReleaseReference(id, entry);
            throw;
        }
    }

    internal static IDisposable EnterPair(FileObjectId source, FileObjectId? destination)
    {
        // Entering the same id twice would block forever on the one-slot semaphore, so one lease
        // covers both.
        if (destination is not { } second || source == second)
        {
            return Enter(source);
        }

        // Compares volume, then high index, then low index; for source (1,0,5) and destination
        // (1,0,3), sourceFirst is false and the destination is locked first.
        var sourceFirst = source.VolumeSerial < second.VolumeSerial ||
                          (source.VolumeSerial == second.VolumeSerial &&
                           (source.IndexHigh < second.IndexHigh ||
                            (source.IndexHigh == second.IndexHigh &&
                             source.IndexLow < second.IndexLow)));

        var first = Enter(sourceFirst ? source : second);

        try
        {
            return new PairLease(first, Enter(sourceFirst ? second : source));
        }
        catch
        {
            // Releases the first lock if taking the second throws.
            first.Dispose();
            throw;
        }
    }

    private static void ReleaseReference(FileObjectId id, Entry entry)
    {
        bool remove;

        lock (index)
        {
            remove = --entry.Users == 0;

            if (remove)
            {
                entries.Remove(id);
            }
        }

        if (remove)
        {
            // Disposed outside the lock; after removal no new caller can reach this entry.
            entry.Semaphore.Dispose();
        }
    }

    private sealed class Entry
    {
        internal readonly SemaphoreSlim Semaphore = new(1, 1);
        internal int Users;
    }

    private sealed class Lease : IDisposable
    {
        private readonly FileObjectId id;
        private readonly Entry entry;
        private int disposed;

        public Lease(FileObjectId id, Entry entry)
        {
            this.id = id;
            this.entry = entry;
        }

        public void Dispose()
        {
            // A repeated Dispose returns early, so the slot is never released twice.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            entry.Semaphore.Release();
            ReleaseReference(id, entry);
        }
    }

    private sealed class PairLease : IDisposable
    {
        private readonly IDisposable first;
        private readonly IDisposable second;
        private int disposed;

        public PairLease(IDisposable first, IDisposable second)
        {
            this.first = first;
            this.second = second;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            try
            {
                // Releases in reverse order; finally still releases the first if the second
                // throws.
                second.Dispose();
            }
            finally
            {
                first.Dispose();
            }
        }
    }
}
