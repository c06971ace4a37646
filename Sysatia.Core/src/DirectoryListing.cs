/*
 * Public directory read that passes the request function, path, handle, cancellation token and
 * unverified-stop flag unchanged to ReadCore, adding a fixed five-minute limit.
 */
using System;
using System.Threading;

namespace Sysatia.Core;
public static partial class DirectoryListing
{
    private static readonly TimeSpan ExplorerLimit = TimeSpan.FromMinutes(5);
    private const int MaxEmptyPages = 1024;
    /// <summary>
    /// The 64L literal keeps the product, 67,108,864, in long arithmetic.
    /// </summary>
    private const long MaxListPayloadBytes = 64L * 1024 * 1024;

    public static Response Read(Func<Request, Response> call, string path, long handle = 0,
        CancellationToken cancellation = default, bool stopOnUnverified = false)
    {
        return ReadCore(call, path, handle, cancellation, stopOnUnverified, ExplorerLimit);
    }
}
