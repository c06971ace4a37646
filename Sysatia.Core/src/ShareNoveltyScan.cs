/*
 * Walks the share breadth-first from the root "\\", asking DirectoryListing for each queued
 * directory and collecting every entry's relative path into one case-insensitive set. The walk
 * throws instead of returning a partial result in any of these cases: cancellation, more than 512
 * directories or 10 seconds, access denial, a failed or flagged listing, a malformed name, or a
 * snapshot that breaks the tracker's size, length or depth limits. Reparse points are neither
 * recorded nor descended into. A throwaway ShareNoveltyTracker checks the finished set once more,
 * and the set is then returned as an array in no guaranteed order.
 */
namespace Sysatia.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

// Reads a bounded snapshot of the share's paths; reparse points are skipped.
public static class ShareNoveltyScan
{
    /// <summary>
    /// Thrown when a listing reports Flag, so callers can tell unverifiable entries apart from
    /// other I/O failures.
    /// </summary>
    public sealed class UnverifiedEntriesException : IOException
    {
        public UnverifiedEntriesException() : base("Relevé des nouveautés incomplet : certaines entrées ne sont pas vérifiables.") { }
    }

    public static string[] Read(Func<Request, Response> call, CancellationToken cancellation = default)
    {
        var watch = Stopwatch.StartNew();
        var pending = new Queue<string>();
        pending.Enqueue("\\");
        var snapshot = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int visited = 0;
        while (pending.TryDequeue(out string? directory))
        {
            cancellation.ThrowIfCancellationRequested();
            // The count is taken before the listing, so the 513th dequeued directory fails even if
            // it would have been empty.
            if (++visited > 512 || watch.Elapsed > TimeSpan.FromSeconds(10))
            {
                throw new IOException("Relevé des nouveautés incomplet : limite de parcours atteinte.");
            }
            Response response = DirectoryListing.Read(call, directory, 0L, cancellation, true);
            if (response.Error == Win32Error.ERROR_ACCESS_DENIED)
            {
                throw new UnauthorizedAccessException();
            }
            if (response.Error != 0 || response.Entries is null)
            {
                throw new IOException("Relevé des nouveautés indisponible.");
            }
            if (response.Flag)
            {
                throw new UnverifiedEntriesException();
            }
            foreach (Entry entry in response.Entries)
            {
                // Names with separators or colons would splice extra segments into the child path,
                // so they are rejected rather than skipped.
                if (entry is null || string.IsNullOrEmpty(entry.Name) || entry.Name is "." or ".." ||
                    entry.Name.IndexOfAny(new[] { '\\', '/', ':', '\0' }) >= 0)
                {
                    throw new InvalidDataException("Nom de nouveauté invalide.");
                }
                if ((entry.Attributes & System.IO.FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
                // Example: entry "a.txt" under "\\docs" gives "\\docs\\a.txt", while under the
                // root it gives "\\a.txt" rather than a doubled backslash.
                string child = directory == "\\" ? "\\" + entry.Name : directory + "\\" + entry.Name;
                // A false Add means two entries mapped to the same path when case is ignored. The
                // backslash count equals the segment count, which matches the tracker's depth
                // rule.
                if (!snapshot.Add(child) || snapshot.Count > ShareNoveltyTracker.MaxEntries || child.Length > ShareNoveltyTracker.MaxPathLength ||
                    child.Count(character => character == '\\') > ShareNoveltyTracker.MaxDepth)
                {
                    throw new InvalidDataException("Relevé des nouveautés trop grand ou incohérent.");
                }
                if ((entry.Attributes & System.IO.FileAttributes.Directory) != 0)
                {
                    pending.Enqueue(child);
                }
            }
        }
        cancellation.ThrowIfCancellationRequested();
        // ApplySnapshot on a fresh tracker runs the tracker's full path validation, so names such
        // as reserved device names throw InvalidDataException here; the tracker itself is then
        // dropped.
        var tracker = new ShareNoveltyTracker();
        tracker.ApplySnapshot(snapshot);
        return snapshot.ToArray();
    }
}
