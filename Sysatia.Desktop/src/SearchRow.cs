/*
 * SearchRow carries one search hit with its share and owner details, joined in Location.
 * SearchInvalidation pairs a fingerprint with a share id.
 */
using Sysatia.Core;

namespace Sysatia.Desktop;

internal sealed record SearchRow(string Name, string RelativePath, bool Directory, string Folder,
    Guid ShareId, string OwnerName, KnownComputer? Computer, LocalShare? OwnShare, ShareDescription? RemoteShare)
{
    public string Location => $"{OwnerName} · {Folder}";
    public bool HasNew { get; init; }
}

internal sealed record SearchInvalidation(string Fingerprint, Guid ShareId);
