/*
 * Records the expected byte length and SHA-256 digest of a maintenance package.
 */
namespace Sysatia.Installation;

public sealed record MaintenancePackage(long Length, string SHA256);
