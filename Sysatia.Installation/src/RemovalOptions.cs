namespace Sysatia.Installation;

/// <summary>
/// What a removal takes away besides the program: the account's settings, the Dokany driver and
/// the machine's trust in the product certificate. Recorded in the removal journal.
/// </summary>
public sealed record RemovalOptions(bool RemoveSettings, bool RemoveDokany, bool RemoveCertificate);
