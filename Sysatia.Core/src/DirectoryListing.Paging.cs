using System.Diagnostics;

namespace Sysatia.Core;

public static partial class DirectoryListing
{
    /// <summary>
    /// Pages through one listing, continuing with the token each incomplete page returns, and
    /// answers every entry at once; Flag is set when any page had unverified entries. A listing
    /// that exceeds the time limit or stalls on empty pages gets ERROR_SEM_TIMEOUT, one that would
    /// hold more than 64 MiB ERROR_NOT_ENOUGH_MEMORY, and both are cancelled on the server.
    /// </summary>
    private static Response ReadCore(Func<Request, Response> call, string path, long handle,
        CancellationToken cancellation, bool stopOnUnverified, TimeSpan limit)
    {
        var elapsed = Stopwatch.StartNew();
        var entries = new List<Entry>();
        long payload = 0;
        var emptyPages = 0;
        var unverified = false;
        Guid? token = null;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            var page = call(new Request { Op = "list", Path = path, Handle = handle, ListPaged = true, ListToken = token });
            if (page.Error != 0) return page;
            var found = page.Entries ?? [];
            entries.AddRange(found);
            unverified |= page.Flag;
            if (page.ListComplete) return page with { Entries = [.. entries], Flag = unverified, ListToken = null };
            if (page.ListToken is not { } next) return new Response { Error = Win32Error.ERROR_INVALID_PARAMETER };
            token = next;
            // Each entry is charged its name as UTF-16 plus a fixed share for its metadata.
            payload += found.Sum(entry => 64L + 2L * (entry?.Name?.Length ?? 0));
            // A scan that only wants verified listings stops at the first unverified page.
            var stop = stopOnUnverified && unverified ? 0
                : payload > MaxListPayloadBytes ? 8
                : (found.Length == 0 && ++emptyPages > MaxEmptyPages) || elapsed.Elapsed > limit ? 121
                : -1;
            if (stop < 0) continue;
            call(new Request { Op = "list-cancel", Path = path, Handle = handle, ListToken = token });
            return stop == 0 ? new Response { Entries = [.. entries], Flag = true, ListComplete = false } : new Response { Error = stop };
        }
    }
}
