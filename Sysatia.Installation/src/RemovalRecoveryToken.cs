namespace Sysatia.Installation;

/// <summary>
/// Représente la preuve qu'une désinstallation faillible a laissé des éléments à gérer.
/// </summary>
/// <param name="JournalId">Identifie le journal fermé à conserver jusqu'à la reprise.</param>
/// <param name="InstallationId">Fait partie de la liste blanche exacte des bases utilisateur à conserver.</param>
/// <param name="ApplicationRemoved">Faux seulement avant le succès machine confirmé du désenregistrement.</param>
public sealed record RemovalRecoveryToken(
    string JournalId,
    string InstallationId,
    bool ApplicationRemoved);
