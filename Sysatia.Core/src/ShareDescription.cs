namespace Sysatia.Core;

using System;

// Safe view of a share: identifier, display name and rights.
public sealed record ShareDescription(Guid Id, string Name, ShareRight Right);
