namespace Sysatia.Installation;

/// <summary>
/// Décrit la fin d'une désinstallation, y compris les retraits légers recommandés
/// mais volontairement ignorés par l'utilisateur.
/// </summary>
public sealed record RemovalOutcome(
    bool Complete,
    string[] Warnings,
    bool SettingsPending = false,
    bool RemainingSettingsKept = false,
    bool DokanyPending = false,
    DokanyRemovalStatus? DokanyStatus = null,
    bool DokanyContinuedWithoutRemoval = false,
    bool CertificatePending = false,
    CertificateRemovalStatus? CertificateStatus = null,
    bool CertificateContinuedWithoutRemoval = false)
{
    /// <summary>
    /// Indique si l'installeur Dokany a demandé un redémarrage avant suppression de Frereché.
    /// </summary>
    public bool DokanyRestartRequested =>
        DokanyStatus == DokanyRemovalStatus.AcceptedRestartRequired;
}
