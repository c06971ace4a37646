/*
 * Declares the shared vocabulary for machine-level installation work: the operations a broker
 * process or runner delegate can be asked to perform, the outcome and recovery choices for
 * removing Dokany and a certificate, and read-only checks of maintenance MSI and dependency state.
 * The broker interface and both runner delegates return a MachineResult.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Principal;
using System.Security.Cryptography;

namespace Sysatia.Installation;

public enum MachineOperation
{
    Probe,
    Prepare,
    Remove,
    InspectPayload,
    PreparePayload,
    CommitPayload,
    ReleasePayload,
    RemoveDokany,
    RemoveCertificate,
    UpgradeDokany
}

public enum PayloadFilesStatus
{
    Absent,
    Incomplete,
    Complete
}

internal enum DokanyRestartState {
    Required,
    RestartObserved,
    RemovalPreviouslyObserved
}

public enum DokanyRemovalStatus
{
    Skipped,
    Absent,
    Removed,
    RestartRequired,
    Unsupported,
    ResidualService,
    Reinstalled,
    ConfirmationRequired,
    Failed,
    AcceptedRestartRequired
}
/// <summary>
/// The Dokany recovery choices match CertificateRecoveryChoice member for member, one set for each
/// kind of removal.
/// </summary>
public enum DokanyRecoveryChoice
{
    Retry,
    ContinueWithoutRemoval,
    ConfirmNewRequest
}
public enum CertificateRemovalStatus
{
    Skipped,
    Absent,
    Removed,
    PreservedOtherInstallation,
    PreservedInventoryUnknown,
    ConfirmationRequired,
    Failed
}
public enum CertificateRecoveryChoice
{
    Retry,
    ContinueWithoutRemoval,
    ConfirmNewRequest
}

internal interface IInstallationBrokerProcess : IAsyncDisposable {
    /// <summary>
    /// removalRequest and removalConsent default to null and false, so calls for operations that
    /// are not removals can leave them out.
    /// </summary>
    Task<MachineResult> Run(uint index, MachineOperation operation, bool consent, int? port, string? removalRequest = null, bool removalConsent = false);
}

internal delegate Task<MachineResult> InstallationMachineRunner(string helper, string hash, MachineOperation operation, bool consent, int? serverPort, bool laboratoryOnly);
/// <summary>
/// Unlike the general runner, this delegate takes no consent flag, port or laboratory switch, only
/// a request string.
/// </summary>
internal delegate Task<MachineResult> InstallationOptionalRemovalRunner(string helper, string hash, MachineOperation operation, string request);

internal interface IMaintenanceMsiState {
    bool IsRemoved(MaintenanceMsiIdentity identity);
    bool IsInstallerIdle();
    bool HasExternalApplicationEntry(MaintenanceMsiIdentity identity);
}
/// <summary>
/// CurrentSid is exposed next to HasNetworkPreparation, which still takes the SID and version as
/// explicit arguments; the two maintenance checks repeat those of IMaintenanceMsiState.
/// </summary>
internal interface IDependencyPreparationReader {
    string CurrentSid { get; }
    bool HasNetworkPreparation(string sid, string version);
    bool HasFirewallRule(string name);
    bool PathExists(string path);
    bool IsMaintenanceRemoved(MaintenanceMsiIdentity identity);
    bool HasExternalMaintenanceEntry(MaintenanceMsiIdentity identity);
}
