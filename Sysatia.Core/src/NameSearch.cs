using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Sysatia.Core;

/// <summary>
/// A search of the share by name, served page by page: the folders are walked level by level, and
/// every entry whose name contains the query, ignoring case, is a hit. Reparse points are neither
/// reported nor entered, like in a listing, and names the share cannot open are left out.
/// </summary>
public sealed class NameSearch : IDisposable
{
    /// <summary>
    /// FileServer charges a search 768 KiB, less its 4 KiB envelope. A hit is counted at six bytes a
    /// character, the most one costs once sent (\uXXXX), so a page never outgrows that charge.
    /// </summary>
    const long PageBudget = 768L * 1024 - 4096;

    sealed record Folder(SafeFileHandle Handle, FileObjectId Id, IEnumerator<Entry?> Steps);

    readonly string root;
    readonly string query;
    readonly int scanLimit;
    readonly Action<SafeFileHandle, FileObjectId?> temporaryClose;
    readonly Queue<string> pending = new([@"\"]);
    readonly Stopwatch idle = Stopwatch.StartNew();
    Folder? current;
    SearchHit? carried;
    bool incomplete;

    /// <param name="scanLimit">The raw entries examined for one page, not the hits returned.</param>
    /// <param name="temporaryClose">Takes each folder handle the search is done with, to close it
    /// under the object's gate.</param>
    internal NameSearch(string root, string query, int scanLimit, Action<SafeFileHandle, FileObjectId?> temporaryClose)
    {
        this.root = root; this.query = query; this.scanLimit = scanLimit; this.temporaryClose = temporaryClose;
    }

    internal Guid Token { get; } = Guid.NewGuid();

    /// <summary>Expiry measures idle time since the last page, as for a listing.</summary>
    internal bool Expired => idle.Elapsed > TimeSpan.FromSeconds(15);

    /// <summary>
    /// The next page. A folder that cannot be opened, has left the share or holds an entry that
    /// could not be verified makes the search Incomplete; Complete comes with the last page.
    /// </summary>
    internal SearchPage Next(SafeFileHandle? rootHandle)
    {
        idle.Restart();
        var hits = new List<SearchHit>();
        long used = 0;
        if (carried is not null) { hits.Add(carried); used = Cost(carried); carried = null; }
        var folder = current is null ? null : Locate(current.Handle);
        for (var n = 0; n < scanLimit; n++)
        {
            if (current is null)
            {
                if (!pending.TryDequeue(out var path)) return Page(hits, true);
                folder = Enter(path, rootHandle);
                continue;
            }
            if (folder is null || !Advance(current)) { Leave(); continue; }
            var entry = current.Steps.Current;
            if (entry is null || (entry.Attributes & FileAttributes.ReparsePoint) != 0 || !PathGuard.ValidName(entry.Name)) continue;
            var relative = (folder == @"\" ? "" : folder) + @"\" + entry.Name;
            var directory = (entry.Attributes & FileAttributes.Directory) != 0;
            if (directory) pending.Enqueue(relative);
            if (!entry.Name.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
            var hit = new SearchHit(entry.Name, relative, directory);
            // A hit that would overflow the page opens the next one.
            if (hits.Count != 0 && used + Cost(hit) > PageBudget) { carried = hit; return Page(hits, false); }
            hits.Add(hit); used += Cost(hit);
        }
        return Page(hits, false);
    }

    SearchPage Page(List<SearchHit> hits, bool complete) =>
        new() { Token = Token, Complete = complete, Incomplete = incomplete, Hits = [.. hits] };

    static long Cost(SearchHit hit) => 6L * (hit.Name.Length + hit.RelativePath.Length) + 64;

    /// <summary>Opens a queued folder by its share path; returns its current share path, or null.</summary>
    string? Enter(string path, SafeFileHandle? rootHandle)
    {
        SafeFileHandle handle;
        try
        {
            using var guard = new PathGuard(root, path, rootHandle);
            handle = guard.Open((uint)(FileAccessRights.ReadAttributes | FileAccessRights.ListDirectory),
                FileShare.ReadWrite | FileShare.Delete, (uint)FileMode.Open, 0, false);
        }
        catch (Exception error) when (error is Win32Exception or IOException or UnauthorizedAccessException) { incomplete = true; return null; }
        FileObjectId? id = null;
        try
        {
            PathGuard.CheckLeaf(handle);
            id = FileObjectId.From(handle);
            if ((NativeFiles.Information(handle).Attributes & 0x10u) == 0) throw new Win32Exception(267);
            current = new Folder(handle, id.Value, NativeFiles.EnumerateSteps(handle, () => incomplete = true).GetEnumerator());
        }
        catch (Exception error) when (error is Win32Exception or IOException or UnauthorizedAccessException)
        {
            incomplete = true;
            temporaryClose(handle, id);
            return null;
        }
        return Locate(handle);
    }

    /// <summary>
    /// The folder's share path as it is now (it may have been renamed since it was queued), or null
    /// after marking the search incomplete when it cannot be placed in the share.
    /// </summary>
    string? Locate(SafeFileHandle handle)
    {
        try
        {
            using var scope = new HandleScope(root, handle);
            var relative = scope.FullPath[root.Length..].Replace(Path.DirectorySeparatorChar, '\\');
            return relative.Length == 0 ? @"\" : relative;
        }
        catch (Exception error) when (error is Win32Exception or IOException or UnauthorizedAccessException) { incomplete = true; return null; }
    }

    /// <summary>A folder that fails to be read further is left, and the search is incomplete.</summary>
    bool Advance(Folder folder)
    {
        try { return folder.Steps.MoveNext(); }
        catch (Exception error) when (error is Win32Exception or IOException or UnauthorizedAccessException) { incomplete = true; return false; }
    }

    void Leave()
    {
        var done = current;
        current = null;
        if (done is null) return;
        try { done.Steps.Dispose(); }
        finally { temporaryClose(done.Handle, done.Id); }
    }

    /// <summary>
    /// The local path of a search hit under a share root. The relative path must be one the share
    /// would open; any other throws ArgumentException.
    /// </summary>
    public static string Resolve(string root, string relativePath)
    {
        string[] parts;
        try { parts = PathGuard.Parts(relativePath); }
        catch (Win32Exception error) { throw new ArgumentException("Chemin de résultat invalide.", nameof(relativePath), error); }
        return Path.Combine([root, .. parts]);
    }

    public void Dispose()
    {
        pending.Clear();
        carried = null;
        Leave();
    }
}
