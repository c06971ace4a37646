namespace Sysatia.Installation;

/// <summary>
/// Carries the removal options together with the same pending, kept and Dokany/certificate choices
/// as RemovalOutcome. A restart counts as requested only when the status is
/// AcceptedRestartRequired.
/// </summary>
public sealed record RemovalPreferences(
    RemovalOptions Options,
    bool SettingsPending,
    bool RemainingSettingsKept,
    bool DokanyPending = false,
    DokanyRemovalStatus? DokanyStatus = null,
    bool DokanyContinuedWithoutRemoval = false,
    bool CertificatePending = false,
    CertificateRemovalStatus? CertificateStatus = null,
    bool CertificateContinuedWithoutRemoval = false)
{
    /// <summary>
    /// Indique si le redémarrage Dokany a été accepté avant cette reprise ou pendant
    /// la reprise de ce nouveau processus.
    /// </summary>
    public bool DokanyRestartRequested =>
        DokanyStatus == DokanyRemovalStatus.AcceptedRestartRequired;
}
