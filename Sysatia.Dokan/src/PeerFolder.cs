namespace Sysatia.Dokan;

using Sysatia.Core;

/// <summary>A single catalogue entry: the share grant plus the name it bears
/// on the consumer's '\' directory.</summary>
public sealed record PeerFolder(Guid ShareId, string Name, string Alias, ShareRight Right);

/// <summary>An absolute Windows path under the peer drive.</summary>
public sealed record PeerPath(PeerFolder? Folder, string RelativePath)
{
  /// <summary>
  /// A path with no folder is the drive root that lists the shares.
  /// </summary>
  public bool IsRoot => Folder is null;
}
