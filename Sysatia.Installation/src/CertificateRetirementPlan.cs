using System;
using System.IO;

namespace Sysatia.Installation;

/// <summary>
/// Signals a Windows restart request.
/// </summary>
public sealed class InstallationRestartRequiredException : IOException
{
    /// <summary>
    /// Initializes a restart request with the fixed French user message.
    /// </summary>
    public InstallationRestartRequiredException()
        : base("Windows demande un redémarrage pour terminer la préparation du programme "
            + "ou de son pilote. Redémarrez cet ordinateur, puis relancez le même installateur. "
            + "Vos fichiers sont conservés.")
    {
    }
}

/// <summary>
/// Immutable certificate retirement choices that survive an installer restart.
/// </summary>
internal sealed record CertificateRetirementPlan(
    string Request,
    CertificateRemovalResult? Result = null,
    bool ContinueWithoutRemoval = false)
{
    /// <summary>
    /// Gets a value indicating whether the user made a supported certificate decision.
    /// </summary>
    internal bool Resolved
        => ContinueWithoutRemoval || Result?.RemovedOrAbsent == true || Result?.Preserved == true;

    /// <summary>
    /// Gets a value indicating whether the user still needs to confirm a new attempt on a
    /// certificate still present after an unconfirmed or failed attempt.
    /// </summary>
    internal bool NeedsConfirmation
        => !ContinueWithoutRemoval && Result?.Status is CertificateRemovalStatus.ConfirmationRequired
            or CertificateRemovalStatus.Failed;

    /// <summary>
    /// Rejects inconsistent persisted retirement state before it can influence rollback.
    /// </summary>
    internal void Validate()
    {
        // Validation failures surface as IOException so callers handle a bad persisted record the
        // same way as other unreadable installer state; the argument exception is kept as the
        // inner cause.
        try
        {
            MachineClient.RequireCertificateRequest(Request);
        }
        catch (ArgumentException exception)
        {
            throw new IOException("Le suivi du retrait du certificat est invalide.", exception);
        }

        // A stored result must carry a defined status other than Skipped; a value cast from unknown
        // persisted data would otherwise pass through.
        if (this.Result is not null
            && (!Enum.IsDefined(Result.Status) || Result.Status == CertificateRemovalStatus.Skipped))
        {
            throw new IOException("Le résultat enregistré du certificat est invalide.");
        }

        // Choosing to continue without removal conflicts with a result that already settled the
        // certificate, so a record claiming both is rejected rather than guessed at.
        if (ContinueWithoutRemoval && (Result?.RemovedOrAbsent == true || Result?.Preserved == true))
        {
            throw new IOException("Les choix enregistrés du retrait du certificat se contredisent.");
        }
    }
}
