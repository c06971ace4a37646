/*
 * Presents a virtual volume whose root directory lists catalogue folders by alias and whose
 * subtrees forward to one remote drive per share. Each call resolves its path against a namespace
 * snapshot into either the root or a folder plus a share-relative path. Root requests are answered
 * locally as a read-only directory. Share requests run through a ShareContext that holds a lease
 * on the share's RemoteDrive. A handle that CreateFile binds keeps its context in info.Context
 * until CloseFile releases it, while an unbound call takes a per-call lease that is released
 * before the call returns.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Principal;
using DokanNet;
using Sysatia.Core;

namespace Sysatia.Dokan;

public sealed class PeerDrive : IDokanOperations
{
  PeerNamespace catalogue;
  Func<Guid, RemoteDrive> getShare;
  string label;
  /// <summary>
  /// When set, this is tried before getShare; getShare is used only when this is null or returns
  /// null, and its drive is then wrapped in a new lease.
  /// </summary>
  Func<Guid, PeerShareLease>? acquireShare;
  Func<Response>? querySpace;
  /// <summary>
  /// Optional tracker of whether directory listings came back complete; null turns that tracking
  /// off.
  /// </summary>
  ListingCompleteness? listings;
  /// <summary>
  /// Serves as every timestamp of the synthesized root and folder entries.
  /// </summary>
  readonly DateTime created;

  public PeerDrive(
    PeerNamespace catalogue,
    Func<Guid, RemoteDrive> getShare,
    string label,
    Func<Guid, PeerShareLease>? acquireShare = null,
    Func<Response>? querySpace = null,
    ListingCompleteness? listings = null)
  {
    this.catalogue = catalogue;
    this.getShare = getShare;
    this.label = label;
    this.acquireShare = acquireShare;
    this.querySpace = querySpace;
    this.listings = listings;
    created = DateTime.UtcNow;
  }

  /// <summary>
  /// getShare throws here, so it matters only if pool.Acquire returns null;
  /// InvalidOperationException is not among the exceptions Resolve catches, so it would propagate
  /// to the caller.
  /// </summary>
  public PeerDrive(
    PeerNamespace catalogue,
    PeerSessionPool pool,
    string label,
    Func<Response>? querySpace = null,
    ListingCompleteness? listings = null)
    : this(
      catalogue,
      _ => throw new InvalidOperationException(),
      label,
      pool.Acquire,
      querySpace,
      listings)
  {
  }

  FileInformation DirectoryEntry(string name) => new()
  {
    FileName = name,
    Attributes = FileAttributes.Directory,
    CreationTime = created,
    LastWriteTime = created,
    LastAccessTime = created
  };

  /// <summary>
  /// Checks the handle's existing context against the resolved path. A share-bound handle whose
  /// name no longer resolves gets AccessDenied, and other callers get ObjectNameNotFound. A root
  /// handle used on a share path, a share handle used on the root or on another share, and any
  /// unknown context all give InvalidHandle. Only an unbound call on a share path acquires a fresh
  /// lease, which the caller must release with ReleaseIfTemporary.
  /// </summary>
  NtStatus Resolve(string name, IDokanFileInfo info, out PeerPath path, out ShareContext? context,
    PeerNamespaceSnapshot? snapshot = null)
  {
    context = null;
    if (!(snapshot ?? catalogue.Current).TryResolve(name, out path))
      return info.Context is ShareContext ? NtStatus.AccessDenied : NtStatus.ObjectNameNotFound;
    if (path.IsRoot)
      return info.Context is ShareContext ? NtStatus.InvalidHandle : NtStatus.Success;
    if (info.Context is RootContext)
      return NtStatus.InvalidHandle;
    if (info.Context is ShareContext bound)
    {
      if (bound.Id != path.Folder!.ShareId)
        return NtStatus.InvalidHandle;
      context = bound;
      return NtStatus.Success;
    }
    if (info.Context is not null)
      return NtStatus.InvalidHandle;
    try
    {
      context = new ShareContext(path.Folder!.ShareId, acquireShare?.Invoke(path.Folder.ShareId) ??
        new PeerShareLease(getShare(path.Folder.ShareId)));
    }
    catch (PeerSessionCapacityException)
    {
      // Lease failures become NT statuses instead of escaping into the driver. Transport,
      // authentication, disposal and cancellation failures all share one fixed code.
      return NtStatus.TooManyOpenedFiles;
    }
    catch (UnauthorizedAccessException)
    {
      return NtStatus.AccessDenied;
    }
    catch (Exception failure) when (
      failure is IOException or System.Net.Sockets.SocketException or AuthenticationException or
        ObjectDisposedException or OperationCanceledException)
    {
      return unchecked((NtStatus)0xC000009DL);
    }
    return NtStatus.Success;
  }

  /// <summary>
  /// Shared path for per-call operations. It resolves the path, refuses the root, and refuses
  /// mutating actions aimed at a share's top directory (relative path "\"). It then runs the action
  /// with a ForwardInfo and releases any per-call lease.
  /// </summary>
  NtStatus Forward(
    string name,
    IDokanFileInfo info,
    Func<RemoteDrive, string, IDokanFileInfo, NtStatus> action,
    bool mutate = false,
    PeerNamespaceSnapshot? snapshot = null)
  {
    var status = Resolve(name, info, out var path, out var context, snapshot);
    if (status != NtStatus.Success)
      return status;
    try
    {
      if (path.IsRoot || mutate && path.RelativePath == "\\")
        return NtStatus.AccessDenied;
      return action(context!.Drive, path.RelativePath, new ForwardInfo(info, context));
    }
    finally
    {
      // context is null when Resolve succeeded for the root, hence the null-conditional.
      context?.ReleaseIfTemporary(info);
    }
  }

  public NtStatus CreateFile(string name, DokanNet.FileAccess access, FileShare share, FileMode mode,
    FileOptions options, FileAttributes attributes, IDokanFileInfo info)
  {
    var status = Resolve(name, info, out var path, out var context);
    if (status != NtStatus.Success)
      return status;
    if (path.IsRoot)
    {
      // The root may only be opened, never created or truncated, and only without any write,
      // delete, permission or ownership access.
      if (mode is not (FileMode.Open or FileMode.OpenOrCreate) ||
        (access & (DokanNet.FileAccess.WriteData | DokanNet.FileAccess.AppendData |
          DokanNet.FileAccess.WriteExtendedAttributes | DokanNet.FileAccess.WriteAttributes |
          DokanNet.FileAccess.Delete | DokanNet.FileAccess.ChangePermissions |
          DokanNet.FileAccess.SetOwnership | DokanNet.FileAccess.GenericAll |
          DokanNet.FileAccess.GenericWrite)) != 0 ||
        (options & FileOptions.DeleteOnClose) != 0)
        return NtStatus.AccessDenied;
      info.IsDirectory = true;
      // Marks the handle as a root handle, so Resolve later rejects it on share paths with
      // InvalidHandle.
      info.Context = new RootContext();
      return NtStatus.Success;
    }
    try
    {
      // A share's top directory cannot be created over, truncated, or opened for deletion; those
      // requests get CannotDelete.
      bool mutate = path.RelativePath == "\\" && (mode is not (FileMode.Open or FileMode.OpenOrCreate) ||
        (access & DokanNet.FileAccess.Delete) != 0 || (options & FileOptions.DeleteOnClose) != 0);
      if (mutate)
        return NtStatus.CannotDelete;
      status = context!.Drive.CreateFile(
        path.RelativePath, access, share, mode, options, attributes,
        new ForwardInfo(info, context));
      // The context is kept only if the remote drive stored its own handle state through
      // ForwardInfo. This assignment must happen before the finally block, so ReleaseIfTemporary
      // sees the context bound and keeps the lease.
      if (context.Inner is not null)
        info.Context = context;
      return status;
    }
    finally
    {
      context?.ReleaseIfTemporary(info);
    }
  }

  public void Cleanup(string name, IDokanFileInfo info)
  {
    // Root handles and unbound handles have nothing remote to clean up.
    if (info.Context is ShareContext context)
      context.Drive.Cleanup(Relative(name), new ForwardInfo(info, context));
  }

  /// <summary>
  /// The share-relative path that a bound handle's drive path names; a name that no longer
  /// resolves (its share was withdrawn) passes as it is, since the share's drive closes by handle.
  /// </summary>
  string Relative(string name) =>
    catalogue.Current.TryResolve(name, out var path) && !path.IsRoot ? path.RelativePath : name;

  public void CloseFile(string name, IDokanFileInfo info)
  {
    try
    {
      // The finally block releases the lease and clears the context even when the remote CloseFile
      // throws.
      if (info.Context is ShareContext context)
        context.Drive.CloseFile(Relative(name), new ForwardInfo(info, context));
    }
    finally
    {
      (info.Context as ShareContext)?.Release();
      info.Context = null;
    }
  }

  public NtStatus ReadFile(string name, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
  {
    // The out parameter cannot be captured by the lambda, so a local carries the count. The count
    // stays 0 when Forward fails before the action runs.
    int count = 0;
    var status = Forward(name, info,
      (drive, path, inner) => drive.ReadFile(path, buffer, out count, offset, inner));
    bytesRead = count;
    return status;
  }

  public NtStatus WriteFile(string name, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
  {
    int count = 0;
    var status = Forward(name, info,
      (drive, path, inner) => drive.WriteFile(path, buffer, out count, offset, inner), true);
    bytesWritten = count;
    return status;
  }

  public NtStatus FlushFileBuffers(string name, IDokanFileInfo info) =>
    Forward(name, info, (drive, path, inner) => drive.FlushFileBuffers(path, inner));

  public NtStatus GetFileInformation(string name, out FileInformation fileInfo, IDokanFileInfo info)
  {
    fileInfo = default;
    var status = Resolve(name, info, out var path, out var context);
    if (status != NtStatus.Success)
      return status;
    if (path.IsRoot)
    {
      fileInfo = DirectoryEntry("\\");
      return NtStatus.Success;
    }
    try
    {
      status = context!.Drive.GetFileInformation(path.RelativePath, out fileInfo,
        new ForwardInfo(info, context));
      // A share's top directory reports its alias as its name, matching how the root lists it.
      if (status == NtStatus.Success && path.RelativePath == "\\")
        fileInfo.FileName = path.Folder!.Alias;
      return status;
    }
    finally
    {
      // On this path the resolved path is not the root, so context is set.
      context!.ReleaseIfTemporary(info);
    }
  }

  public NtStatus FindFiles(string name, out IList<FileInformation> files, IDokanFileInfo info)
  {
    files = new List<FileInformation>();
    var status = Resolve(name, info, out var path, out var context);
    if (status != NtStatus.Success)
      return status;
    if (path.IsRoot)
    {
      // Root listing: one synthesized directory entry per catalogue folder.
      files = catalogue.Current.Folders.Select(folder => DirectoryEntry(folder.Alias)).ToArray();
      return NtStatus.Success;
    }
    try
    {
      // Drops listing state for shares no longer in the catalogue before a new attempt begins.
      listings?.RetainOnly(catalogue.Current);
      using var attempt = listings?.Begin(path.Folder!.ShareId, path.RelativePath);
      status = context!.Drive.FindFilesObserved(path.RelativePath, out files, new ForwardInfo(info, context), out bool complete);
      // A failed listing reports null rather than a completeness flag; the using disposes the
      // attempt after this call.
      attempt?.Complete(status == NtStatus.Success ? complete : default(bool?));
      return status;
    }
    finally
    {
      context!.ReleaseIfTemporary(info);
    }
  }

  public NtStatus FindFilesWithPattern(string name, string searchPattern, out IList<FileInformation> files,
    IDokanFileInfo info)
  {
    var status = FindFiles(name, out files, info);
    if (status == NtStatus.Success)
      files = files.Where(file => DokanHelper.DokanIsNameInExpression(searchPattern, file.FileName, true))
        .ToArray();
    return status;
  }

  public NtStatus SetFileAttributes(string name, FileAttributes attributes, IDokanFileInfo info) =>
    Forward(name, info, (drive, path, inner) => drive.SetFileAttributes(path, attributes, inner), true);

  public NtStatus SetFileTime(
    string name, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info) =>
    Forward(
      name,
      info,
      (drive, path, inner) => drive.SetFileTime(path, creationTime, lastAccessTime, lastWriteTime, inner),
      true);

  public NtStatus DeleteFile(string name, IDokanFileInfo info) =>
    Forward(name, info, (drive, path, inner) => drive.DeleteFile(path, inner), true);

  public NtStatus DeleteDirectory(string name, IDokanFileInfo info) =>
    Forward(name, info, (drive, path, inner) => drive.DeleteDirectory(path, inner), true);

  public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
  {
    // One snapshot serves both the checks and the forwarded call, so source and target resolve
    // against the same namespace.
    var namespaceSnapshot = catalogue.Current;
    if (!namespaceSnapshot.TryResolve(oldName, out var source) || !namespaceSnapshot.TryResolve(newName, out var target))
      return NtStatus.ObjectNameNotFound;
    if (source.IsRoot || target.IsRoot || source.RelativePath == "\\" || target.RelativePath == "\\")
      return NtStatus.AccessDenied;
    // Moves cannot cross shares, because each share is a separate remote drive.
    if (source.Folder!.ShareId != target.Folder!.ShareId)
      return NtStatus.NotSameDevice;
    return Forward(oldName, info, (drive, path, inner) =>
      drive.MoveFile(path, target.RelativePath, replace, inner), true, namespaceSnapshot);
  }

  public NtStatus SetEndOfFile(string name, long length, IDokanFileInfo info) =>
    Forward(name, info, (drive, path, inner) => drive.SetEndOfFile(path, length, inner), true);

  public NtStatus SetAllocationSize(string name, long length, IDokanFileInfo info) =>
    Forward(name, info, (drive, path, inner) => drive.SetAllocationSize(path, length, inner), true);

  public NtStatus LockFile(string name, long offset, long length, IDokanFileInfo info) =>
    Forward(name, info, (drive, path, inner) => drive.LockFile(path, offset, length, inner));

  public NtStatus UnlockFile(string name, long offset, long length, IDokanFileInfo info) =>
    Forward(name, info, (drive, path, inner) => drive.UnlockFile(path, offset, length, inner));

  public NtStatus GetDiskFreeSpace(out long available, out long total, out long free, IDokanFileInfo info)
  {
    free = total = available = 0;
    if (info.Context is ShareContext context)
    {
      // A handle whose share was withdrawn from the catalogue is refused rather than forwarded.
      if (catalogue.Current.Find(context.Id) is null)
        return NtStatus.AccessDenied;
      return context.Drive.GetDiskFreeSpace(out available, out total, out free,
        new ForwardInfo(info, context));
    }
    if (querySpace is null)
      return NtStatus.NotImplemented;
    try
    {
      var response = querySpace();
      if (response.Error != 0)
        return RemoteDrive.Status(response);
      // Value is the free byte count and Handle the total, so 0 ≤ Value ≤ Handle must hold. For
      // example, Value 40 and Handle 100 gives free = available = 40 and total = 100, while Value
      // 120 and Handle 100 gives InvalidParameter.
      if (response.Value < 0 || response.Handle < response.Value)
        return NtStatus.InvalidParameter;
      free = available = response.Value;
      total = response.Handle;
      return NtStatus.Success;
    }
    catch (UnauthorizedAccessException)
    {
      return NtStatus.AccessDenied;
    }
    catch (Exception failure) when (
      failure is IOException or OperationCanceledException or System.Net.Sockets.SocketException or
        AuthenticationException or ObjectDisposedException)
    {
      return unchecked((NtStatus)0xC000009DL);
    }
  }

  public NtStatus GetVolumeInformation(
    out string volumeLabel, out FileSystemFeatures features, out string fileSystemName,
    out uint maximumComponentLength, IDokanFileInfo info)
  {
    // Caps the label at 32 UTF-16 units and backs off to 31 when unit 32 is a high surrogate, so a
    // surrogate pair is never split. A 40-unit label with a high surrogate at index 31 therefore
    // yields 31 units.
    volumeLabel = label.Length > 32 ? label[..(char.IsHighSurrogate(label[31]) ? 31 : 32)] : label;
    features = FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk;
    fileSystemName = "Sysatia";
    maximumComponentLength = 255;
    return NtStatus.Success;
  }

  public NtStatus GetFileSecurity(
    string name, out FileSystemSecurity? security, AccessControlSections sections, IDokanFileInfo info)
  {
    security = null;
    return NtStatus.NotImplemented;
  }

  public NtStatus SetFileSecurity(
    string name, FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info) =>
    NtStatus.AccessDenied;

  public NtStatus Mounted(string mountPoint, IDokanFileInfo info) => NtStatus.Success;

  public NtStatus Unmounted(IDokanFileInfo info) => NtStatus.Success;

  public NtStatus FindStreams(string name, out IList<FileInformation> streams, IDokanFileInfo info)
  {
    streams = new List<FileInformation>();
    return NtStatus.NotImplemented;
  }

  /// <summary>
  /// Marker context for handles opened on the root directory.
  /// </summary>
  sealed class RootContext;

  /// <summary>
  /// Owns one share lease. Inner holds the remote drive's own per-handle context, kept apart from
  /// this wrapper.
  /// </summary>
  sealed class ShareContext
  {
    readonly PeerShareLease lease;
    public ShareContext(Guid id, PeerShareLease lease) => (this.lease, Id) = (lease, id);

    public Guid Id { get; }
    public RemoteDrive Drive => lease.Drive;
    public object? Inner;

    public void Release() => lease.Dispose();
    /// <summary>
    /// A context not stored in info.Context was acquired for a single call, so its lease is
    /// released here. A bound one waits for CloseFile.
    /// </summary>
    public void ReleaseIfTemporary(IDokanFileInfo info)
    {
      if (!ReferenceEquals(info.Context, this))
        Release();
    }
  }

  /// <summary>
  /// Gives the remote drive a view of the handle whose Context slot maps to ShareContext.Inner, so
  /// the remote drive never sees or overwrites the ShareContext. Every other member passes through
  /// to the real handle.
  /// </summary>
  sealed class ForwardInfo(IDokanFileInfo source, ShareContext context) : IDokanFileInfo
  {
    public object? Context { get => context.Inner; set => context.Inner = value; }
    public bool DeletePending { get => source.DeletePending; set => source.DeletePending = value; }
    public bool IsDirectory { get => source.IsDirectory; set => source.IsDirectory = value; }
    public bool NoCache => source.NoCache;
    public bool PagingIo => source.PagingIo;
    public int ProcessId => source.ProcessId;
    public bool SynchronousIo => source.SynchronousIo;
    public bool WriteToEndOfFile => source.WriteToEndOfFile;
    public WindowsIdentity GetRequestor() => source.GetRequestor();
    public bool TryResetTimeout(int milliseconds) => source.TryResetTimeout(milliseconds);
  }
}
