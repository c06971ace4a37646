using Microsoft.Win32;

namespace Sysatia.Installation;

/// <summary>
/// The release's application files under Program Files (payload protocol 1), shared by every
/// account that installs the same release, and the claims on them that
/// MachinePayloadOwnership reads: HKLM\Software\SysatiaMachinePayloads, value "v1:VERSION",
/// "SysatiaMachinePayload/1", the version, the copy's GUID, the manifest's digest, then one
/// "SID|state" line an account, in ordinal order. A claim is Pending once prepared, Active once
/// committed and Releasing while the last claim removes the files.
/// </summary>
internal static class MachinePayload
{
    internal const string Key = "SysatiaMachinePayloads";

    /// <summary>
    /// The header lines are kept as read, so a later format's extra line survives a rewrite.
    /// </summary>
    private sealed record Claims(string[] Header, SortedDictionary<string, string> Owners)
    {
        internal string Digest => Header[3];

        internal string Text() => string.Concat(Header.Select(line => line + "\n"))
            + string.Concat(Owners.Select(owner => $"{owner.Key}|{owner.Value}\n"));
    }

    internal static async Task<MachineReceipt> Inspect()
    {
        PayloadManifest manifest = Manifest();
        string target = InstallationLayout.MachineVersion(manifest.Version);
        if (!Directory.Exists(target)) return new(0, Files: nameof(PayloadFilesStatus.Absent));
        try { await InstalledPayload.RequireFiles(target, InstallationLayout.MachineFiles(manifest)); }
        catch (IOException) { return new(0, Files: nameof(PayloadFilesStatus.Incomplete)); }
        return new(0, Files: nameof(PayloadFilesStatus.Complete));
    }

    /// <summary>
    /// The claim is recorded before the files are placed, so files left by an interrupted run
    /// always have an owner. Files already placed by another account are checked, not replaced.
    /// </summary>
    internal static async Task<MachineReceipt> Prepare(string owner)
    {
        PayloadManifest manifest = Manifest();
        string digest = InstallJournal.Digest(manifest);
        using RegistryKey key = MachineRegistry.Create(Key);
        Claims claims = Read(key, manifest.Version, owner) ?? new(
            ["SysatiaMachinePayload/1", manifest.Version, Guid.NewGuid().ToString("B").ToUpperInvariant(), digest], new(StringComparer.Ordinal));
        if (claims.Digest != digest)
            throw new IOException($"Une autre fabrication de Frérèche {manifest.Version} occupe Program Files. Elle est conservée.");
        claims.Owners[owner] = claims.Owners.GetValueOrDefault(owner) == "Active" ? "Active" : "Pending";
        Write(key, manifest.Version, claims);
        string target = InstallationLayout.MachineVersion(manifest.Version);
        if (Directory.Exists(target)) await InstalledPayload.RequireFiles(target, InstallationLayout.MachineFiles(manifest));
        else await Place(manifest, target);
        return new(0);
    }

    internal static async Task<MachineReceipt> Commit(string owner)
    {
        PayloadManifest manifest = Manifest();
        using RegistryKey key = MachineRegistry.Create(Key);
        Claims claims = Read(key, manifest.Version, owner) is { } read && read.Owners.ContainsKey(owner)
            ? read : throw new IOException("Les fichiers communs de cette version n'ont pas été préparés pour ce compte.");
        await InstalledPayload.RequireFiles(InstallationLayout.MachineVersion(manifest.Version), InstallationLayout.MachineFiles(manifest));
        claims.Owners[owner] = "Active";
        Write(key, manifest.Version, claims);
        return new(0);
    }

    /// <summary>
    /// Works without the manifest, which a removed version no longer has: the last claim takes the
    /// whole version folder with it.
    /// </summary>
    internal static MachineReceipt Release(string owner)
    {
        string version = MachineHelper.Version;
        string target = InstallationLayout.MachineVersion(version);
        using RegistryKey? key = MachineRegistry.Open(Key, true);
        if (key is null || Read(key, version, owner) is not { } claims || !claims.Owners.ContainsKey(owner)) return new(0);
        if (claims.Owners.Count == 1)
        {
            claims.Owners[owner] = "Releasing";
            Write(key, version, claims);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            key.DeleteValue("v1:" + version);
        }
        else
        {
            claims.Owners.Remove(owner);
            Write(key, version, claims);
        }
        key.Flush();
        return new(0);
    }

    /// <summary>
    /// The manifest the installer kept with this account's copy of the release; it must name this
    /// very helper, so that only its own release's files are placed; only they ask for the
    /// application in Program Files (payload protocol 1).
    /// </summary>
    internal static PayloadManifest Manifest(bool shared = true)
    {
        string version = MachineHelper.Version;
        PayloadManifest manifest = InstallJournal.Read<PayloadManifest>(Path.Combine(Source(version), "payload.json"));
        InstallPayload.Validate(manifest);
        if (manifest.Version != version || shared && manifest.MachinePayloadProtocol != 1
            || !string.Equals(manifest.MachineSHA256, MachineHelper.OwnSHA256(), StringComparison.OrdinalIgnoreCase))
            throw new IOException("La description de cette version ne correspond pas à son auxiliaire.");
        return manifest;
    }

    internal static string Source(string version) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Sysatia", "versions", version);

    /// <summary>
    /// Copies each file from this account's verified copy under a lease, checked again on the way,
    /// into a new folder that takes the version's name only once complete.
    /// </summary>
    private static async Task Place(PayloadManifest manifest, string target)
    {
        string partial = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            foreach (PayloadFile file in InstallationLayout.MachineFiles(manifest))
            {
                string relative = file.Path.Replace('/', Path.DirectorySeparatorChar);
                using ExecutableLease source = new(Path.Combine(Source(manifest.Version), relative));
                await PayloadRemoval.Require(source.Stream, file);
                source.Stream.Position = 0;
                string destination = Path.Combine(partial, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await source.Stream.CopyToAsync(output);
                output.Flush(true);
            }
            Directory.Move(partial, target);
        }
        catch
        {
            if (Directory.Exists(partial)) Directory.Delete(partial, true);
            throw;
        }
    }

    /// <summary>
    /// The recorded text is checked by the installer's own reader before it is trusted.
    /// </summary>
    private static Claims? Read(RegistryKey key, string version, string owner)
    {
        if (key.GetValue("v1:" + version, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not { } value) return null;
        if (value is not string text || key.GetValueKind("v1:" + version) != RegistryValueKind.String)
            throw new IOException("Le suivi des fichiers partagés est invalide.");
        MachinePayloadOwnership.HasClaim(text, version, owner);
        string[] lines = text.Split('\n');
        SortedDictionary<string, string> owners = new(StringComparer.Ordinal);
        int start = lines[0] == "SysatiaMachinePayload/2" ? 5 : 4;
        foreach (string line in lines[start..^1])
            owners.Add(line[..line.IndexOf('|')], line[(line.IndexOf('|') + 1)..]);
        return new(lines[..start], owners);
    }

    private static void Write(RegistryKey key, string version, Claims claims)
    {
        key.SetValue("v1:" + version, claims.Text(), RegistryValueKind.String);
        key.Flush();
    }
}
