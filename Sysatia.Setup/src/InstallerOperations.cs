namespace Sysatia.Setup;

/// <summary>
/// What the install wizard asks of Windows and of the installed files, handed to InstallerWindow
/// as one object; the window builds it from its own methods unless one is given.
/// </summary>
internal sealed class InstallerOperations(
    Func<Task> prepareSource,
    Func<(bool, bool)> readConsent,
    Func<bool> hasCertificate,
    Func<string?> pendingDokanyUpgrade,
    Func<bool> needsDokanyUpgrade,
    Func<Task> openPrevious,
    Func<string, Task> openInstalled,
    Action completeRestart)
{
    /// <summary>Opens and verifies the installed version that an update replaces.</summary>
    internal Task PrepareSource() => prepareSource();

    /// <summary>The stored acceptance of the terms and of the certificate, in that order.</summary>
    internal (bool, bool) ReadConsent() => readConsent();

    internal bool HasCertificate() => hasCertificate();

    /// <summary>The Dokany upgrade request recorded for this account by an interrupted attempt.</summary>
    internal string? PendingDokanyUpgrade() => pendingDokanyUpgrade();

    internal bool NeedsDokanyUpgrade() => needsDokanyUpgrade();

    internal Task OpenPrevious() => openPrevious();

    internal Task OpenInstalled(string application) => openInstalled(application);

    /// <summary>Withdraws the automatic resumption left for a restart.</summary>
    internal void CompleteRestart() => completeRestart();
}
