namespace Sysatia.Installation;

/// <summary>
/// Releases this account's claim on the Program Files copy of an earlier release, through that
/// release's own machine helper kept with its maintenance.
/// </summary>
internal static class HistoricalMachinePayload
{
    internal static Task Release(string root, PayloadManifest manifest) => Release(root, manifest, null);

    internal static async Task Release(string root, PayloadManifest manifest, InstallationMachineRunner? machine)
    {
        // Only payload protocol 1 puts files under Program Files, and only a claim still held needs
        // releasing.
        if (manifest.MachinePayloadProtocol != 1 || !MachinePayloadOwnership.HasCurrentAccountClaim(manifest.Version)) return;
        var helper = Path.Combine(root, "maintenance", manifest.Version, "Sysatia.Machine.exe");
        var result = machine is null
            ? await MachineClient.Run(helper, manifest.MachineSHA256!, MachineOperation.ReleasePayload, false)
            : await machine(helper, manifest.MachineSHA256!, MachineOperation.ReleasePayload, false, null, false);
        MachineClient.RequirePayloadTransaction(result, manifest.Version, MachineOperation.ReleasePayload);
        if (result.ExitCode == 3010) throw new InstallationRestartRequiredException();
        // The claim is read again: only its absence confirms the release.
        if (MachinePayloadOwnership.HasCurrentAccountClaim(manifest.Version))
            throw new IOException($"La libération des fichiers communs de Frérèche {manifest.Version} n'est pas confirmée. Ils sont conservés.");
    }
}
