namespace Sysatia.Core;

/// <summary>
/// Host-side session bound to one peer; every request is re-authorized against a fresh store read
/// before it reaches file operations.
/// </summary>
internal sealed class ShareSession : IForkableRequestSession
{
    private readonly ConfigurationStore store;
    private readonly string peer;
    private readonly Guid? associationEpoch;
    /// <summary>
    /// Shared by a session and all of its forks, so one StopAdmissions call stops every fork.
    /// </summary>
    private readonly AdmissionState admission = new();
    private FileSession? files;
    private bool retired;
    private Guid selectedReadEpoch;
    private Guid selectedModifyEpoch;
    private Guid selectedId;
    private string? selectedRoot;
    private string? selectedRootIdentity;
    // Published and read as one unit, so a fork copies a consistent selection.
    private Selection? selection;
    private sealed class AdmissionState { internal int Stopped; }

    private sealed record Selection(Guid Id, string Root, string RootIdentity, Guid ReadEpoch, Guid ModifyEpoch, FileSession Template);
    private sealed record Grant(ShareRight Right, Guid ReadEpoch, Guid ModifyEpoch);

    public ShareSession(ConfigurationStore store, string peer)
    { this.store = store; this.peer = peer; associationEpoch = AssociationEpoch(store.ReadForAuthorization(), peer); }
    private ShareSession(ConfigurationStore store, string peer, Guid? associationEpoch, AdmissionState admission)
    { this.store = store; this.peer = peer; this.associationEpoch = associationEpoch; this.admission = admission; }
    /// <summary>
    /// This only blocks new admissions; the cleanup operations in Execute still run afterwards.
    /// </summary>
    public void StopAdmissions() => Interlocked.Exchange(ref admission.Stopped, 1);
    public IRequestSession Fork()
    {
        var fork = new ShareSession(store, peer, associationEpoch, admission);
        var selected = Volatile.Read(ref selection);
        // The fork's file session re-checks through the fork's own SelectedRight, and its
        // selection record points at that fork's file session rather than the parent's.
        if (selected is not null) { fork.selectedId = selected.Id; fork.selectedRoot = selected.Root; fork.selectedRootIdentity = selected.RootIdentity; fork.selectedReadEpoch = selected.ReadEpoch; fork.selectedModifyEpoch = selected.ModifyEpoch; fork.files = selected.Template.Fork(fork.SelectedRight); fork.selection = selected with { Template = fork.files }; }
        // A fork of a retired session starts retired and is refused on its first non-cleanup
        // request.
        fork.retired = Volatile.Read(ref retired);
        return fork;
    }
    public bool HasOpenHandles => files?.HasOpenHandles == true;

    internal static bool Knows(HostConfiguration? config, string peer)
        => config is not null && config.Computers.Any(c => c.Fingerprint.Equals(peer, StringComparison.OrdinalIgnoreCase));
    // Recognition and epoch come from one store read: unknown peers get null, a known peer without a recorded epoch gets Guid.Empty.
    private static Guid? AssociationEpoch(HostConfiguration? config, string peer)
        => Knows(config, peer) ? config!.AssociationEpochs?.FirstOrDefault(item => item.Key.Equals(peer, StringComparison.OrdinalIgnoreCase)).Value ?? Guid.Empty : null;

    private static Grant? Authorization(HostConfiguration? config, string peer, Guid id, string? root = null, string? rootIdentity = null)
    {
        if (!Knows(config, peer)) return null;
        var share = config!.Shares.SingleOrDefault(s => s.Id == id);
        // Every session of one peer must serve the same root tree: a grant replaced by a different path mid-session ends sessions that opened the old one.
        if (share is null || (root is not null && !StringComparer.OrdinalIgnoreCase.Equals(root, share.Root)) || (rootIdentity is not null && rootIdentity != share.RootIdentity)) return null;
        foreach (var (grantee, right) in share.Permissions)
        {
            // An unstamped grant cannot be revoked generationally; compatibility reads deserialize to Guid.Empty.
            if (!grantee.Equals(peer, StringComparison.OrdinalIgnoreCase)) continue;
            // The root identity is checked only once the peer has a grant entry, so a moved or
            // replaced root denies every grantee.
            if (!ShareRootIdentity.IsCurrent(share.Root, share.RootIdentity)) return null;
            var epoch = share.AuthorizationEpochs?.FirstOrDefault(item => item.Key.Equals(peer, StringComparison.OrdinalIgnoreCase)).Value;
            return new(right, epoch?.Read ?? Guid.Empty, epoch?.Modify ?? Guid.Empty);
        }
        return null;
    }

    private static ShareRight? Right(HostConfiguration? config, string peer, Guid id, string? root = null, string? rootIdentity = null)
        => Authorization(config, peer, id, root, rootIdentity)?.Right;

    // The privilege the selected share's file operations get: the current grant, or none once stopped, retired, or revoked.
    private ShareRight? SelectedRight()
    {
        if (Volatile.Read(ref admission.Stopped) != 0) return null;
        var config = store.ReadForAuthorization();
        // The association must still be the one this session was created under.
        var association = retired || AssociationEpoch(config, peer) != associationEpoch ? null : Authorization(config, peer, selectedId, selectedRoot, selectedRootIdentity);
        // A changed read epoch withdraws the selection entirely; a changed modify epoch only drops the grant to read.
        if (association is null || association.ReadEpoch != selectedReadEpoch) return null;
        // Stopped is read again after the store read, so a stop that lands during the read still
        // denies.
        return Volatile.Read(ref admission.Stopped) == 0 ? association.ModifyEpoch == selectedModifyEpoch ? association.Right : ShareRight.Read : null;
    }

    private void Retire() { retired = true; files?.Dispose(); files = null; }

    // Keeps a selected share's handles behind the current grant; false retires the session.
    private bool RefreshSelected(HostConfiguration? current)
    {
        if (files is null) return true;
        var grant = Authorization(current, peer, selectedId, selectedRoot, selectedRootIdentity);
        // A missing grant compares as unequal to the pinned read epoch, so a removed share or
        // grant also retires the session.
        if (grant?.ReadEpoch != selectedReadEpoch) { Retire(); return false; }
        // The grant is non-null here because the previous check passed. Only modify handles are
        // dropped, and the new modify epoch is adopted so later requests keep read access.
        if (grant.ModifyEpoch != selectedModifyEpoch) { files.InvalidateModifyHandles(); selectedModifyEpoch = grant.ModifyEpoch; }
        return true;
    }

    public Response Execute(Request request)
    {
        // length and write are at version 2, every other operation at version 1; any other version is refused.
        var protocol = request.Op is "length" or "write" ? 2 : 1;
        // Error 1306 is returned for any version other than the one expected for the operation.
        if (request.Version != protocol) return new Response { Error = 1306 }; // ERROR_REVISION_MISMATCH
        // Cleanup operations go through even after revocation: the client only withdraws its own state.
        if (request.Op is "close" or "unlock" or "list-cancel" or "search-cancel") return files?.Execute(request) ?? new Response();
        if (Volatile.Read(ref admission.Stopped) != 0) return new Response { Error = Win32Error.ERROR_ACCESS_DENIED };

        var current = store.ReadForAuthorization();
        // A session proven by this peer's key is recognition: the host's epoch-guarded read keeps only a same-instance
        // generation, so remove, re-add, and re-pair retire it rather than resuming attachments under a new binding.
        if (retired || AssociationEpoch(current, peer) != associationEpoch || !Knows(current, peer)) { Retire(); return new Response { Error = Win32Error.ERROR_ACCESS_DENIED }; }
        // A revoked or replaced grant retires the session; a changed modify epoch only invalidates modify handles.
        if (!RefreshSelected(current)) return new Response { Error = Win32Error.ERROR_ACCESS_DENIED };

        // Once a share is selected, every other operation is forwarded to it, including operations
        // the file session does not recognise.
        if (files is not null && request.Op is not "catalog" and not "select" and not "peer-space")
        {
            var response = files.Execute(request);
            // Only a successful open carries authority that needs epoch stamps.
            if (request.Op != "open" || response.Error != 0) return response;
            if (response.OpenAuthority is not { } result) return response;
            // The open is stamped with the epochs of the grant the share was selected under.
            return response with { OpenAuthority = result with { ReadEpoch = selectedReadEpoch, ModifyEpoch = selectedModifyEpoch } };
        }

        if (request.Op == "peer-space")
            return PeerStorage.Query(current!.Shares.Where(s => ShareSession.Right(current, peer, s.Id) != null).Select(s => s.Root));

        if (request.Op == "catalog")
            return new Response { OwnerName = current!.Name, Shares = current.Shares
                .Select(s => (Share: s, Right: ShareSession.Right(current, peer, s.Id)))
                // Only shares this peer holds a right on are listed.
                .Where(item => item.Right is not null)
                .Select(item => new ShareDescription(item.Share.Id, item.Share.Name, item.Right!.Value)).ToArray() };

        if (request.Op == "select")
        {
            // A session binds to at most one share; a second select is refused rather than
            // rebinding.
            if (files is not null) return new Response { Error = Win32Error.ERROR_INVALID_PARAMETER };
            if (request.ShareId is not { } id || Authorization(current, peer, id) is not { } grant) return new Response { Error = Win32Error.ERROR_ACCESS_DENIED };
            // Authorization already found this id with SingleOrDefault, so exactly one match
            // exists.
            var share = current!.Shares.Single(s => s.Id == id);
            var rootIdentity = share.RootIdentity;
            // The selection is pinned to this root and these epochs; FileSession re-checks them through SelectedRight.
            selectedId = id; selectedRoot = share.Root; selectedRootIdentity = rootIdentity; selectedReadEpoch = grant.ReadEpoch; selectedModifyEpoch = grant.ModifyEpoch;
            files = new FileSession(share.Root, SelectedRight, rootIdentity);
            // The record is published only after every field is set, so a concurrent fork never
            // copies a half-written selection.
            Volatile.Write(ref selection, new(selectedId, share.Root, rootIdentity, selectedReadEpoch, selectedModifyEpoch, files));
            // Flag is true only for a Modify grant; a Read grant reports false.
            return new Response { Flag = grant.Right == ShareRight.Modify };
        }

        // Without a selection, only catalog, select and peer-space are served.
        return new Response { Error = Win32Error.ERROR_ACCESS_DENIED };
    }

    public void ReleaseRevokedHandles()
    {
        var current = store.ReadForAuthorization();
        // Association changes retire the session even when no request is in flight.
        if (retired || AssociationEpoch(current, peer) != associationEpoch) { Retire(); return; }
        // Revoked handles are released only while the read grant still holds; otherwise
        // RefreshSelected has already retired the session.
        if (RefreshSelected(current)) files?.ReleaseRevokedHandles();
    }

    public void Dispose() => Retire();
}

// A directory entry's metadata.
public sealed record Entry(
    string Name,
    long Length,
    System.IO.FileAttributes Attributes,
    DateTime? CreationUtc,
    DateTime? AccessUtc,
    DateTime? WriteUtc);
