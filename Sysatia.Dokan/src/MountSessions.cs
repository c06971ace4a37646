using Sysatia.Core;

namespace Sysatia.Dokan;

/// <summary>
/// The current connection of one mounted share. Recovery swaps a new connection in when the
/// current one has failed; descriptors opened on the old one stay bound to it and fail.
/// </summary>
public sealed class MountSessions(RemoteConnection first) : IDisposable
{
    private readonly Lock recovery = new();
    private RemoteConnection current = first ?? throw new ArgumentNullException(nameof(first));
    private volatile bool interrupted;
    private int disposed;

    /// <summary>Read from many threads; replaced only by <see cref="TryRecover"/>.</summary>
    public RemoteConnection Current => Volatile.Read(ref current);

    public bool Failed => Current.Failed;

    /// <summary>
    /// Once any connection of this share has been interrupted, this stays true, also after a
    /// recovery replaced it.
    /// </summary>
    public bool Interrupted => interrupted |= Current.Interrupted;

    /// <summary>
    /// Replaces a failed connection with the one reconnect returns, while the share is still
    /// wanted. Recoveries of one share run one at a time; true when a new connection was swapped in.
    /// </summary>
    public bool TryRecover(Func<RemoteConnection> reconnect, Func<bool> stillWanted)
    {
        lock (recovery)
        {
            var failed = Current;
            if (Volatile.Read(ref disposed) != 0 || !failed.Failed || !stillWanted()) return false;
            var next = reconnect();
            interrupted = true;
            Interlocked.Exchange(ref current, next);
            // A Dispose that ran during the reconnect has closed only the failed connection.
            if (Volatile.Read(ref disposed) != 0) next.Dispose();
            failed.Dispose();
            return true;
        }
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref disposed, 1);
        Current.Dispose();
    }
}
