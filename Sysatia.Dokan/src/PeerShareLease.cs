/*
 * Lends a drive and its sessions; Dispose runs the release callback at most once, even under
 * concurrent calls.
 */
using Sysatia.Core;

namespace Sysatia.Dokan;

public sealed class PeerShareLease(RemoteDrive drive, Action? release = null, MountSessions? sessions = null) : IDisposable
{
    private Action? release = release;
    public RemoteDrive Drive { get; } = drive;
    public MountSessions? Sessions { get; } = sessions;
    public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
}
