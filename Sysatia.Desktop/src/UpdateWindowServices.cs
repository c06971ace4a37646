using Sysatia.Installation.Updates;

namespace Sysatia.Desktop;

/// <summary>
/// Bundles the collaborators an update window receives into one immutable value, with the
/// completion, check and invalidation hooks optional and null by default.
/// </summary>
sealed record UpdateWindowServices(UpdateDownloadClient Client, Func<string> ReadVersion,
    Func<UpdateCatalogueVerifier> CreateVerifier, Func<string, bool> Confirm,
    Action? Complete = null, Func<CancellationToken, Task<VerifiedUpdate>>? Check = null,
    Action? Invalidated = null);
