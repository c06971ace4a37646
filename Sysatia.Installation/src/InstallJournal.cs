/*
 * Keeps an installation transaction on disk as a JSON journal so that an interrupted install can
 * be checked, resumed or rolled back. Create ties a new journal to the SHA-256 digest of each
 * payload manifest and to the current process. Begin writes transaction-{Id}.json first and then
 * the pending-install.json marker that names it, and Record rewrites the journal with each new
 * phase. Pending follows the marker back to the journal and rejects a wrong schema, a mismatched
 * id, an unknown phase or an OriginalCurrent snapshot larger than 65536 bytes. Claim and Verify
 * let a later run take over the journal and confirm that it uses the same manifests.
 */
using System.Security.Cryptography;
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Sysatia.Installation;
/// <summary>
/// SchemaVersion is 2 for journals, while the marker uses 1. ControllerPid and ControllerStartedUtc
/// record the process that created or last claimed the journal, and Utc holds the time of the last
/// write. Previous and OriginalCurrent describe the installation that this one replaces.
/// </summary>
internal sealed record InstallJournal(int SchemaVersion, string Id, string Version, string ManifestHash, string PreviousManifestHash, PackageRegistration? Previous, byte[]? OriginalCurrent,
    string Phase, int ControllerPid, DateTime ControllerStartedUtc, DateTime Utc, string? Error)
{
    /// <summary>
    /// Null options are left out of the JSON, so a journal written before any options were chosen
    /// has no Options property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public InstallationOptions? Options { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DependencyPreparationSource? DependencyPreparationFrom { get; init; }
    /// <summary>
    /// False is omitted when writing, and a journal without this property reads back as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool PreviousCleanupComplete { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PayloadFile[]? FirstInstallRollbackMetadata { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool FirstInstallRollbackMachineComplete { get; init; }
    /// <summary>
    /// Stored values win over requested ones unless the phase is Complete, in which case the
    /// request replaces them and PreviousCleanupComplete is set. A stored shortcut or startup
    /// choice that differs from a non-null request throws, and a differing Dokany request also
    /// throws. A null stored value is filled from the request: stored shortcut null with requested
    /// true gives true, but stored false with requested true throws. DarkTheme is the exception and
    /// takes the requested value first.
    /// </summary>
    internal InstallJournal WithOptions(InstallationOptions requested) =>
        Phase == "Complete" ? this with { Options = requested, PreviousCleanupComplete = true } :
        // Sinon, on ne corrige pas en silence une phase déjà exécutée avec d’autres scénarios.
        (Options is { DesktopShortcut: var existingShortcut, StartWithWindows: var existingAutomatic } &&
            requested is not null && ((existingShortcut is not null && existingShortcut != requested.DesktopShortcut) ||
            (existingAutomatic is not null && existingAutomatic != requested.StartWithWindows))) ? throw new IOException("Terminez l’installation interrompue avec ses choix initiaux. Vous pourrez ensuite modifier les options.") :
        Options?.DokanyUpgradeRequest is { } journalDokany && requested?.DokanyUpgradeRequest is { } requestedDokany && journalDokany != requestedDokany
            ? throw new IOException("Reprenez la mise à niveau de Dokany avec sa demande initiale. Les composants partagés sont conservés.")
            : this with { Options = new(
                Options is null ? requested?.DesktopShortcut : Options.DesktopShortcut ?? requested?.DesktopShortcut,
                Options is null ? requested?.StartWithWindows : Options.StartWithWindows ?? requested?.StartWithWindows) { DarkTheme = requested?.DarkTheme ?? Options?.DarkTheme,
                    DokanyUpgradeRequest = Options?.DokanyUpgradeRequest ?? requested?.DokanyUpgradeRequest } }; static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true,
    MaxDepth = 12, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow }; internal static string Digest(PayloadManifest manifest) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(manifest))); internal static InstallJournal Create(PayloadManifest manifest, PayloadManifest? previous, PackageRegistration? original, byte[]? current) { using var process = System.Diagnostics.Process.GetCurrentProcess(); return new(2, Guid.NewGuid().ToString("N"), manifest.Version, Digest(manifest), previous is null ? null : Digest(previous), original, current,
    "Preparing", process.Id, process.StartTime.ToUniversalTime(), DateTime.UtcNow, null); }  static readonly HashSet<string> Phases = ["Preparing", "FilesVerified", "MachineAttempted", "MachinePrepared",
    "RestartRequired", "RegistrationAttempted", "Registered", "Complete", "CleanupAttempted", "CompleteCleanupPending", "FailedInactive", "FailedPreviousActive", "RecoveryRequired",
    "PayloadPrepareAttempted", "PayloadPrepared", "PayloadCommitAttempted", "PayloadCommitted", "PayloadReleaseAttempted", "PreviousPayloadReleaseAttempted", "FirstInstallRollbackPending",
    "FirstInstallRolledBack", "DokanyUpgradeAttempted", "DokanyUpgradePrepared"]; internal static InstallJournal? Pending(string root) { var pending = Path.Combine(root, "pending-install.json"); if (!File.Exists(pending)) return null; var marker = Read<PendingInstall>(pending); if (marker.SchemaVersion != 1 || !Guid.TryParseExact(marker.Id, "N", out _)) throw new IOException("Le suivi de l'installation doit être vérifié. Aucun fichier n'a été retiré."); var path = Path.Combine(root, $"transaction-{marker.Id}.json"); var journal = Read<InstallJournal>(path); return journal.SchemaVersion != 2 || journal.Id != marker.Id || journal.ControllerPid <= 0 || journal.ControllerStartedUtc.Kind != DateTimeKind.Utc ||
    !Phases.Contains(journal.Phase) || journal.OriginalCurrent?.Length > 65536 ? throw new IOException("Le journal de l'installation doit être vérifié. Aucun fichier n'a été retiré.") : journal; } internal void Begin(string root) { Persist(root); Write(Path.Combine(
    root, "pending-install.json"), new PendingInstall(1, Id)); } internal InstallJournal Record(string root, string phase, string? error = null) { var updated = this with { Phase = phase, Utc = DateTime.UtcNow, Error = error }; updated.Persist(root); return updated; }
    /// <summary>
    /// A copy of the journal is first saved under a unique history-{Id}-{guid}.json name, so the
    /// earlier controller's pid and start time remain on disk. After that the copy is rewritten
    /// with this process's identity, and Phase and Id stay the same.
    /// </summary>
    internal InstallJournal Claim(string root) { using var process = System.Diagnostics.Process.GetCurrentProcess();
    // For Verify, the version and both manifest digests must equal the ones Create recorded. A
    // null previous manifest matches only a null recorded hash.
    Write(Path.Combine(root, $"history-{Id}-{Guid.NewGuid():N}.json"), this); var updated = this with { ControllerPid = process.Id, ControllerStartedUtc = process.StartTime.ToUniversalTime(),
    Utc = DateTime.UtcNow }; updated.Persist(root); return updated; } internal void Verify(PayloadManifest manifest, PayloadManifest? previous, string root) { if (Version != manifest.Version
    || ManifestHash != Digest(manifest) || PreviousManifestHash != (previous is null ? null : Digest(previous))) throw new IOException("Relancez la même fabrication de l'installateur pour terminer l'opération interrompue.");
    // The recorded previous registration must match the previous manifest as it is laid out under
    // root/versions/{version}. A journal with a Previous registration but no previous manifest
    // fails here.
    if (Previous is not null && (previous is null || !
    InstalledPayload.Matches(Previous, previous, InstallationLayout.Application(previous, Path.Combine(root, "versions", previous.Version)))))
    throw new IOException("La version précédente du journal ne correspond pas à cette installation.");
    // The snapshot must be JSON whose Version string equals Previous.Version. A snapshot without a
    // Previous registration is rejected.
    if (OriginalCurrent is not null) using (var snapshot = JsonDocument.Parse(OriginalCurrent))
        if (Previous is null || !snapshot.RootElement.TryGetProperty("Version", out var value) || value.GetString() != Previous.Version)
            throw new IOException("Le suivi de la version précédente est incohérent.");
    // A reused preparation must name a different transaction as an "N" Guid and carry a version
    // strictly lower than this one. For example, 2.0 against 2.1 passes but 2.1 against 2.1 fails.
    // Its hash must also be 64 hex characters, the length Digest produces, and
    // FirstInstallRecovery.IsFirst must accept this journal.
    if (DependencyPreparationFrom is { } reused && !(Guid.TryParseExact(reused.TransactionId, "N", out _) && reused.TransactionId != Id && System.Version.TryParse(reused.Version, out var reusedVersion)
        && reusedVersion < System.Version.Parse(this.Version) && reused.ManifestHash is { Length: 64 } && reused.ManifestHash.All(char.IsAsciiHexDigit)
        && FirstInstallRecovery.IsFirst(this))) throw new IOException("Le suivi de la préparation précédente est invalide. Ses fichiers sont conservés.");
    } sealed record PendingInstall(int SchemaVersion, string Id); sealed record PreparationOwner(int SchemaVersion, string TransactionId, string ManifestHash);
    /// <summary>
    /// Reads the owner marker that Mark writes in the target directory and returns true only for
    /// schema 1 with this transaction id and manifest hash. Read rejects files over 1048576 bytes,
    /// unknown properties, nesting deeper than 12 and a null result. WriteBytes creates a fresh
    /// .tmp file with CreateNew, either beside the target or in the given directory. It flushes
    /// that file to disk and only then moves it over the target.
    /// </summary>
    internal bool Owns(string target) { var marker = Path.Combine(target, "installation-owner.json"); var owner = Read<PreparationOwner>(marker);
    return owner.SchemaVersion == 1 && owner.TransactionId == Id && owner.ManifestHash == ManifestHash; } internal void Mark(string target) => Write(Path.Combine(target,
    "installation-owner.json"), new PreparationOwner(1, Id, ManifestHash)); void Persist(string root) => Write(Path.Combine(root, $"transaction-{Id}.json"), this); internal static T Read<T>(string path) { using var lease =
    new ExecutableLease(path); var stream = lease.Stream; return stream.Length > 1048576 ? throw new IOException("Le suivi de l'installation est trop volumineux.")
    : JsonSerializer.Deserialize<T>(stream, JsonOptions) ?? throw new IOException("Le suivi de l'installation est absent."); } internal static void Write<T>(string path, T value, string? temporaryDirectory = null)
    => WriteBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions), temporaryDirectory); internal static void WriteBytes(string path, byte[] bytes, string? temporaryDirectory = null) { var temporary = temporaryDirectory is null
    ? $"{path}.{Guid.NewGuid():N}.tmp" : Path.Combine(temporaryDirectory, $"{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp"); using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
    FileShare.None)) { stream.Write(bytes); stream.Flush(true); } File.Move(temporary, path, true); }
}
