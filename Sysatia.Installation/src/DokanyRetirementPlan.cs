/*
 * Holds a stored Dokany removal choice: the request, an optional installer result, and whether the
 * user chose to continue without removal. Resolved and NeedsConfirmation are derived from these
 * values, and Validate turns malformed or contradictory combinations into IOException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Sysatia.Diagnostics;

namespace Sysatia.Installation;

sealed record DokanyRetirementPlan(
    string Request,
    DokanyRemovalResult? Result = null,
    bool ContinueWithoutRemoval = false)
{
    /// <summary>
    /// True if the user continued anyway, Dokany is removed or absent, or a restart was accepted.
    /// </summary>
    internal bool Resolved =>
        ContinueWithoutRemoval ||
        Result?.RemovedOrAbsent == true ||
        Result?.Status == DokanyRemovalStatus.AcceptedRestartRequired;

    /// <summary>
    /// Both restart statuses need confirmation unless the user already chose to continue without
    /// removal.
    /// </summary>
    internal bool NeedsConfirmation =>
        !ContinueWithoutRemoval &&
        Result?.Status is
            DokanyRemovalStatus.RestartRequired or
            DokanyRemovalStatus.AcceptedRestartRequired;

    internal void Validate()
    {
        try
        {
            MachineClient.RequireDokanyRequest(Request);
        }
        catch (ArgumentException exception)
        {
            // A rejected request surfaces as IOException, with the ArgumentException kept as the
            // inner exception.
            throw new IOException("Le suivi du choix Dokany est invalide.", exception);
        }

        // Skipped is never a valid stored result. The receipt check expects code 3010 for both
        // restart statuses and 0 for any other status.
        if (Result is not null &&
            (Result.Status == DokanyRemovalStatus.Skipped ||
             !MachineClient.IsDokanyReceiptConsistent(
                 Result.Status,
                 Result.InstallerCode,
                 Result.Status is
                     DokanyRemovalStatus.RestartRequired or
                     DokanyRemovalStatus.AcceptedRestartRequired ? 3010 : 0)))
        {
            throw new IOException("Le résultat enregistré du retrait Dokany est invalide.");
        }

        // Continuing without removal contradicts a result that Resolved would already count as
        // settled.
        if (ContinueWithoutRemoval &&
            (Result?.RemovedOrAbsent == true ||
             Result?.Status == DokanyRemovalStatus.AcceptedRestartRequired))
        {
            throw new IOException("Les choix enregistrés du retrait Dokany se contredisent.");
        }
    }
}
