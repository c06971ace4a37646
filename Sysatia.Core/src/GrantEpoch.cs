/*
 * Pairs a read identifier and a modify identifier as one immutable record.
 */
namespace Sysatia.Core;

public sealed record GrantEpoch(Guid Read, Guid Modify);
