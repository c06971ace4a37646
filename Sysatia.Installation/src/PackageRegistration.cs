namespace Sysatia.Installation;

/// <summary>
/// The Windows package identity registered for the current user: its full name and its version.
/// Journals keep it so a resume can tell the recorded identity from the one registered now.
/// </summary>
public sealed record PackageRegistration(string FullName, string Version);
