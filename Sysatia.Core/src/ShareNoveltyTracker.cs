/*
 * Keeps, for one share, the set of known relative paths and the subset still pending as new, all
 * compared ignoring case. ApplySnapshot takes in each scan: the first becomes the baseline with
 * nothing pending, and later ones add paths absent from the previous snapshot and drop pending
 * paths that have vanished. HasNew and NewPaths read the pending set, MarkSeen and MarkSeenExact
 * clear it, and State exports it so the constructor can later restore it after validation. Every
 * mutation happens under gate and bumps revision, which MarkSeenExact uses as an optimistic
 * concurrency token.
 */
namespace Sysatia.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public sealed class ShareNoveltyTracker
{
    public const int MaxEntries = 10000;
    public const int MaxDepth = 64;
    public const int MaxPathLength = 2048;
    private bool initialized;
    private long revision;
    /// <summary>
    /// Increases by one on every change to known, pending or initialized; calls that change nothing
    /// leave it as is.
    /// </summary>
    public long Revision { get { lock (gate) return revision; } }
    private readonly object gate = new();
    private HashSet<string> known = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> pending = new(StringComparer.OrdinalIgnoreCase);
    public ShareNoveltyTracker(ShareNoveltyState? state = null)
    {
        if (state is null)
        {
            return;
        }

        HashSet<string> validKnown = ValidatePaths(state.KnownPaths);
        HashSet<string> validPending = ValidatePaths(state.PendingPaths);
        // Pending must be a subset of known, and an uninitialized state must carry no paths, so a
        // restored tracker keeps the same invariants that ApplySnapshot maintains.
        if (!validPending.IsSubsetOf(validKnown) || !state.IsInitialized && (validKnown.Count != 0 || validPending.Count != 0))
        {
            throw new InvalidDataException("État des nouveautés incohérent.");
        }

        known = validKnown;
        pending = validPending;
        initialized = state.IsInitialized;
    }

    public ShareNoveltyState State
    {
        get
        {
            lock (gate)
            {
                return new ShareNoveltyState
                {
                    IsInitialized = this.initialized,
                    KnownPaths = Sorted(this.known),
                    PendingPaths = Sorted(this.pending),
                };
            }
        }
    }
    /// <summary>
    /// Returns a sorted copy, so callers never see the live set.
    /// </summary>
    public IReadOnlyList<string> NewPaths { get { lock (gate) return Sorted(pending); } }

    public bool ApplySnapshot(IEnumerable<string> paths)
    {
        lock (gate)
        {
            var next = ValidatePaths(paths);
            if (!initialized)
            {
                known = next;
                initialized = true;
                ++revision;
                return true;
            }
            // SetEquals uses known's case-insensitive comparer, so a rename that only changes case
            // counts as unchanged and the old spelling is kept.
            if (known.SetEquals(next))
            {
                return false;
            }

            // Example: known {\a, \b}, pending {\b}, next {\b, \c}. Intersecting keeps \b and the
            // loop adds \c, giving pending {\b, \c}.
            var nextPending = new HashSet<string>(pending, StringComparer.OrdinalIgnoreCase);
            nextPending.IntersectWith(next);
            foreach (string path in next)
            {
                if (!known.Contains(path))
                {
                    nextPending.Add(path);
                }
            }
            known = next; pending = nextPending;
            ++revision;
            return true;
        }
    }

    public bool HasNew(string relativePath)
    {
        // Validation runs before the lock is taken and throws InvalidDataException on a bad path
        // rather than returning false.
        ValidatePath(relativePath, true);
        lock (gate)
        {
            if (relativePath == "\\")
            {
                return pending.Count != 0;
            }
            if (pending.Contains(relativePath))
            {
                return true;
            }
            // The trailing backslash makes "\\a" match "\\a\\x" but not "\\ab".
            string prefix = relativePath + "\\";
            return pending.Any(path => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }
    }

    public bool MarkSeen()
    {
        lock (gate)
        {
            if (pending.Count == 0)
            {
                return false;
            }

            pending.Clear();
            ++revision;
            return true;
        }
    }

    public bool MarkSeenExact(IEnumerable<string> paths, long expectedRevision)
    {
        // Validated outside the lock, so an invalid or duplicate path throws before any state is
        // checked.
        HashSet<string> exact = ValidatePaths(paths);
        lock (gate)
        {
            // A stale revision means pending may hold paths the caller never displayed, so nothing
            // is cleared and the caller has to read again.
            if (revision != expectedRevision || !pending.Overlaps(exact))
            {
                return false;
            }
            pending.ExceptWith(exact);
            ++revision;
            return true;
        }
    }

    private static string[] Sorted(HashSet<string> paths) => paths.Order(StringComparer.OrdinalIgnoreCase).ToArray();

    private static HashSet<string> ValidatePaths(IEnumerable<string> paths)
    {
        if (paths is null)
        {
            throw new InvalidDataException("Photographie des nouveautés absente.");
        }

        var validated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in paths)
        {
            // Checked before each add, so at most MaxEntries paths pass and the next one throws.
            if (validated.Count >= MaxEntries)
            {
                throw new InvalidDataException("Photographie des nouveautés trop grande.");
            }
            ValidatePath(path, false);
            if (!validated.Add(path))
            {
                throw new InvalidDataException("Chemin des nouveautés dupliqué.");
            }
        }
        return validated;
    }

    private static void ValidatePath(string path, bool allowRoot)
    {
        if (allowRoot && path == "\\")
        {
            return;
        }
        // Paths are relative to the share root: a leading backslash followed by at least one
        // segment. The root itself passes only through allowRoot.
        if (string.IsNullOrEmpty(path) || path.Length > MaxPathLength || path.Length < 2 || path[0] != '\\')
        {
            throw new InvalidDataException("Chemin des nouveautés invalide.");
        }
        var parts = path[1..].Split('\\');
        if (parts.Length > MaxDepth)
        {
            throw new InvalidDataException("Chemin des nouveautés trop profond.");
        }
        foreach (string part in parts)
        {
            // Rejects segments Windows cannot use as a file name: empty segments, dot segments, a
            // trailing space or dot, control characters and reserved punctuation.
            if (part.Length == 0 || part.Length > 255 || part == "." || part == ".." ||
                part.EndsWith(' ') || part.EndsWith('.') || part.Any(c => c < ' ' || "<>:\"/|?*".Contains(c)))
            {
                throw new InvalidDataException("Nom des nouveautés invalide.");
            }
            for (int i = 0; i < part.Length; i++)
            {
                // A high surrogate must be followed by a low one; ++i steps over that low
                // surrogate so it is not checked again as unpaired.
                if (char.IsSurrogate(part[i]) && (!char.IsHighSurrogate(part[i]) || i + 1 >= part.Length || !char.IsLowSurrogate(part[++i])))
                {
                    throw new InvalidDataException("Nom des nouveautés Unicode invalide.");
                }
            }
            // Only the part before the first dot is compared, so "nul.txt" and "COM1.log" are
            // rejected as device names; "¹²³" covers the superscript-digit variants.
            string upper = part.Split('.')[0].ToUpperInvariant();
            if (upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL" ||
                upper == "CONIN$" || upper == "CONOUT$" ||
                (upper.Length == 4 && (upper.StartsWith("COM", StringComparison.Ordinal) || upper.StartsWith("LPT", StringComparison.Ordinal)) && "123456789¹²³".Contains(upper[3])))
            {
                throw new InvalidDataException("Nom des nouveautés réservé par Windows.");
            }
        }
    }
}
