/*
 * Identifies a maintenance MSI by its product code, package code and version.
 */
using System.Security.Principal;
using System.Runtime.Versioning;
using Sysatia.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Sysatia.Installation;

public sealed record MaintenanceMsiIdentity(string ProductCode, string PackageCode, string Version);
