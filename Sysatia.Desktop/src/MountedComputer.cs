/*
 * Holds one mounted peer drive: its access, its Dokan instance and a folder view for each share.
 * UpdatePresentation rebuilds the folder map from the current catalogue snapshot and refreshes the
 * shell drive label. Folders hands out copies of that map. Folders, UpdatePresentation and Dispose
 * share one lock, so a refresh never interleaves with disposal. After Dispose, refreshes do
 * nothing and Running reports false.
 */
using Sysatia.Core;
using Sysatia.Dokan;
using DokanNet;

namespace Sysatia.Desktop;

internal sealed class MountedComputer : IDisposable
{
    private string unc;
    private DokanInstance instance;
    private readonly object presentationGate = new();
    /// <summary>
    /// Volatile because Running reads it outside the lock.
    /// </summary>
    private volatile bool disposed;
    private string? displayedLabel;
    private readonly Dictionary<Guid, MountedFolder> folders = new();
    public MountedComputer(
        PeerAccess access,
        string drive,
        string unc,
        DokanInstance instance,
        ListingCompleteness listings)
    {
        this.unc = unc;
        this.instance = instance;
        Access = access;
        Listings = listings;
        Drive = drive;
    }
    public PeerAccess Access { get; }
    public ListingCompleteness Listings { get; }
    public KnownComputer Computer => Access.Computer;
    public string Drive { get; }
    public bool Running => !disposed && instance.IsFileSystemRunning();
    public MountedFolder[] Folders
    {
        get
        {
            lock (presentationGate)
                return folders.Values.ToArray();
        }
    }
    public void UpdatePresentation()
    {
        lock (presentationGate)
        {
            if (disposed)
                return;
            // Trims the listing completeness to the current catalogue before the folders are
            // rebuilt.
            Listings.RetainOnly(Access.Catalogue.Current);
            // Shares that vanished from the catalogue are dropped, as the drive no longer shows them.
            foreach (var gone in folders.Keys.Where(id => Access.Catalogue.Current.Find(id) is null).ToArray())
                folders.Remove(gone);
            foreach (var share in Access.Catalogue.Current.Folders)
            {
                // Folders are keyed by share id and overwritten with fresh share data.
                folders[share.ShareId] = new MountedFolder(
                    this,
                    new(share.ShareId, share.Name, share.Right),
                    share.Alias);
            }
            var label = ShellDriveName.Format("Frérèche", Computer.Name);
            // An unchanged label skips the call. displayedLabel changes only when TrySet succeeds,
            // so a failed rename is retried on the next refresh.
            if (label != displayedLabel && ShellDriveName.TrySet(Drive, unc, label))
                displayedLabel = label;
        }
    }
    public void Dispose()
    {
        lock (presentationGate)
        {
            if (disposed)
                return;
            // Set before the teardown, so a refresh that is waiting on the lock exits early.
            disposed = true;
            Access.Dispose();
            instance.Dispose();
        }
    }
}
