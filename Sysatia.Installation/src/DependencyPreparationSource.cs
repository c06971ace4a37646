/*
 * Holds a transaction identifier, version and manifest hash together as one immutable record that
 * compares by value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Sysatia.Diagnostics;

namespace Sysatia.Installation;

internal sealed record DependencyPreparationSource(
    string TransactionId,
    string Version,
    string ManifestHash);
