namespace Sysatia.Core;

/// <summary>
/// The authority a handle carries: a read capability and, if the policy required it,
/// a modification capability. This maps directly to the epoch evidence a guest
/// service must hold for the operations it performs.
/// </summary>
public sealed record OpenAuthority(Guid ReadEpoch, Guid ModifyEpoch, bool RequiresModify);
