/*
 * Describes a local share with string-keyed rights; root identity and authorization epochs default
 * to null.
 */
using System.Diagnostics.CodeAnalysis;

namespace Sysatia.Core;

public sealed record LocalShare(
    Guid Id,
    string Name,
    string Root,
    Dictionary<string, ShareRight> Permissions,
    string? RootIdentity = null,
    Dictionary<string, GrantEpoch>? AuthorizationEpochs = null);
