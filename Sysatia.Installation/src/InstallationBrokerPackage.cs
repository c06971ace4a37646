/*
 * Reads a JSON description of a setup broker and its helper executables and checks it against the
 * current release manifest, an optional predecessor, the release history and optional upgrade
 * manifests. Read deserializes strictly and hands off to Validate. Validate builds a map from
 * version to machine hash across all those releases and requires the helper list to match that map
 * exactly, with the current version's helper first. The resulting package maps a manifest's
 * machine hash to a helper index through Select, then to a file path through HelperPath.
 */
namespace Sysatia.Installation;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Validate accepts this only for a version with machine payload protocol 1 whose releases yielded
/// exactly one manifest digest, equal to OriginalManifestSHA256.
/// </summary>
public sealed record InstallationBrokerReleaseRecovery(string OriginalManifestSHA256, long Length, string SHA256);
public sealed record InstallationBrokerHelper(string Version, long Length, string SHA256)
{
	public InstallationBrokerReleaseRecovery? ReleaseRecovery { get; init; }
}
public sealed record InstallationBrokerDescriptor(int Protocol, string Version, string SHA256, InstallationBrokerHelper[] Helpers)
{
	public BrokerStorageDescriptor? Storage { get; init; }
	public bool MaintenanceHelper { get; init; }
	public bool RetainedPredecessors { get; init; }
}

public sealed class InstallationBrokerPackage
{
	readonly InstallationBrokerHelper[] helpers;
	internal string DirectoryPath { get; }
	internal string SHA256 { get; }
	internal BrokerStorageDescriptor? Storage { get; }
	internal bool MaintenanceHelper { get; }
	internal bool RetainedPredecessors { get; }
	internal IReadOnlyList<InstallationBrokerHelper> Helpers => Array.AsReadOnly(helpers);
	/// <summary>
	/// With retained predecessors, only helper 0 (the current version) counts as stored: three
	/// helpers give three entries in Helpers but one here.
	/// </summary>
	internal IReadOnlyList<InstallationBrokerHelper> StoredHelpers => RetainedPredecessors ? Array.AsReadOnly(helpers[..1]) : Helpers;
	internal string BrokerPath => Path.Combine(DirectoryPath, "Sysatia.Setup.Broker.exe");
	internal string HelperPath(int index)
	{
		if (index < 0 || index >= helpers.Length)
			throw new ArgumentOutOfRangeException(nameof(index));
		// In maintenance mode every valid index maps to the same Sysatia.Machine.exe in the
		// parent directory; otherwise each index has its own helper-N.exe.
		return MaintenanceHelper ? Path.Combine(Path.GetDirectoryName(DirectoryPath)!, "Sysatia.Machine.exe") : Path.Combine(DirectoryPath, $"helper-{index}.exe");
	}
	/// <summary>
	/// The file sits in DirectoryPath even in maintenance mode. The same exception covers an
	/// out-of-range index and a helper without ReleaseRecovery.
	/// </summary>
	internal string RecoveryPath(int index) => index < 0 || index >= helpers.Length || helpers[index].ReleaseRecovery == null ? throw new ArgumentOutOfRangeException(nameof(index)) : Path.Combine(DirectoryPath, $"release-helper-{index}.exe");
	public string ResolveHelper(PayloadManifest release)
	{
		// Validate keeps helper hashes unique, so at most one index matches; it is below 32 and
		// converts back to int without overflow.
		int index = checked((int)Select(release.MachineSHA256));
		// Rejects a manifest whose machine hash belongs to a different version's helper.
		if (helpers[index].Version != release.Version)
			throw new InvalidDataException("L’auxiliaire ne correspond pas à la version demandée.");
		return HelperPath(index);
	}
	internal void RequireReleases(PayloadManifest current, PayloadManifest? previous, TrustedRelease[] history, InstallationUpgradeCatalogue? upgrades = null)
	{
		// Rebuilds a descriptor from the package's own state and passes MaintenanceHelper as the
		// permission, so a maintenance package can pass its own check. The new package is
		// discarded; only the exceptions matter.
		Validate(new(2, helpers[0].Version, SHA256, helpers) { Storage = Storage, MaintenanceHelper = MaintenanceHelper, RetainedPredecessors = RetainedPredecessors }, DirectoryPath, current, previous, history, upgrades, MaintenanceHelper);
	}
	private InstallationBrokerPackage(string directory, InstallationBrokerDescriptor descriptor)
	{
		// Trimming the separator makes Path.GetDirectoryName in HelperPath return the true parent:
		// "C:\a\broker\" becomes "C:\a\broker", whose parent is "C:\a".
		DirectoryPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
		SHA256 = descriptor.SHA256;
		helpers = [.. descriptor.Helpers];
		Storage = descriptor.Storage;
		MaintenanceHelper = descriptor.MaintenanceHelper;
		RetainedPredecessors = descriptor.RetainedPredecessors;
	}
	public static InstallationBrokerPackage Read(Stream embeddedDescription, string directory, PayloadManifest current, PayloadManifest? previous, TrustedRelease[] history, InstallationUpgradeCatalogue? upgrades = null, bool allowMaintenanceHelper = false)
	{
		// Unknown JSON members fail, nesting is capped at 8, and a JSON null throws rather than
		// returning.
		var value = JsonSerializer.Deserialize<InstallationBrokerDescriptor>(embeddedDescription, new JsonSerializerOptions { MaxDepth = 8, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow }) ?? throw new InvalidDataException("Catalogue du lanceur absent.");
		return Validate(value, directory, current, previous, history, upgrades, allowMaintenanceHelper);
	}
	internal static InstallationBrokerPackage Validate(InstallationBrokerDescriptor descriptor, string directory, PayloadManifest current, PayloadManifest? previous, TrustedRelease[] history, InstallationUpgradeCatalogue? upgrades = null, bool allowMaintenanceHelper = false)
	{
		ReleaseHistory.Validate(current, history);
		if (descriptor.Storage is not null)
			BrokerStorage.ValidateDescriptor(descriptor.Storage);
		upgrades?.RequireCurrent(current);
		if (current.LaboratoryOnly || current.MachinePayloadProtocol != 1 || current.MachineNetworkProtocol is not (2 or 3)
			|| descriptor.Protocol != 2 || descriptor.Version != current.Version || !Hash(descriptor.SHA256)
			|| descriptor.Helpers is not { Length: >= 1 and <= 32 })
			throw new InvalidDataException("Catalogue du lanceur incompatible avec cette installation.");
		// A maintenance helper must be explicitly allowed and must be the lone helper for the
		// current release alone, with no storage. It must live in a directory named "broker",
		// compared case-insensitively.
		if (descriptor.MaintenanceHelper && (!allowMaintenanceHelper || descriptor.Helpers.Length != 1 || descriptor.Storage is not null || previous is not null || history.Length != 0 || upgrades is not null || !Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory))).Equals("broker", StringComparison.OrdinalIgnoreCase)))
			throw new InvalidDataException("Disposition de l’auxiliaire de maintenance invalide.");
		// Retained predecessors need storage, at least two helpers, and no recovery entries.
		if (descriptor.RetainedPredecessors && (descriptor.MaintenanceHelper || descriptor.Storage is null || descriptor.Helpers.Length < 2 || descriptor.Helpers.Any(h => h is null || h.ReleaseRecovery is not null)))
			throw new InvalidDataException("Disposition des auxiliaires conservés invalide.");
		var expected = new Dictionary<string, string>(StringComparer.Ordinal);
		var originalDigests = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
		var machinePayloads = new HashSet<string>(StringComparer.Ordinal);
		Add(current);
		if (previous is not null)
		{
			// The predecessor must be strictly older by System.Version ordering.
			if (Version.Parse(previous.Version) >= Version.Parse(current.Version))
				throw new InvalidDataException("Prédécesseur invalide.");
			Add(previous);
		}
		// History releases with other payload protocols get no helper.
		foreach (var release in history.Where(r => r.Manifest.MachinePayloadProtocol == 1))
			Add(release.Manifest);
		foreach (var release in upgrades?.Manifests ?? [])
			Add(release);
		// The count compares distinct versions, because Add overwrites repeated versions. Together
		// with the per-helper checks below, it makes the helpers a one-to-one match for the
		// expected versions.
		if (expected.Count != descriptor.Helpers.Length || descriptor.Helpers[0]?.Version != current.Version)
			throw new InvalidDataException("Le catalogue ne couvre pas exactement les opérations de cette mise à jour.");
		var versions = new HashSet<string>(StringComparer.Ordinal);
		var digests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var helper in descriptor.Helpers)
			if (helper is null || helper.Length is < 1 or > 536_870_912L || !Hash(helper.SHA256) || !versions.Add(helper.Version) || !digests.Add(helper.SHA256) || !expected.TryGetValue(helper.Version, out string? sha) || !sha.Equals(helper.SHA256, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("L'identité d'un auxiliaire du catalogue est invalide.");
		// This runs after the identity loop, so null helpers are already rejected. Recovery hashes
		// join the same set, so they cannot repeat any helper or other recovery hash.
		foreach (var helper in descriptor.Helpers)
		{
			var recovery = helper.ReleaseRecovery;
			if (recovery is not null && (!machinePayloads.Contains(helper.Version) || !Hash(recovery.OriginalManifestSHA256) || recovery.Length is < 1 or > 536_870_912L || !Hash(recovery.SHA256) || !digests.Add(recovery.SHA256) || originalDigests[helper.Version].Count != 1 || !originalDigests[helper.Version].Contains(recovery.OriginalManifestSHA256)))
				throw new InvalidDataException("La récupération ne correspond pas à la fabrication d'origine.");
		}
		return new InstallationBrokerPackage(directory, descriptor);
		// One version seen in several places with different manifests gives that version two
		// digests, which later forbids a recovery for it.
		void Add(PayloadManifest release)
		{
			CandidateInstall.ValidateRelease(release); ReleaseIdentity.RequireSameChannel(current, release);
			if (expected.TryGetValue(release.Version, out string? existing) && !existing.Equals(release.MachineSHA256, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("Deux auxiliaires différents désignent la même version.");
			expected[release.Version] = release.MachineSHA256;
			if (!originalDigests.TryGetValue(release.Version, out HashSet<string>? releaseDigests))
				originalDigests.Add(release.Version, releaseDigests = new(StringComparer.Ordinal));
			releaseDigests.Add(InstallJournal.Digest(release));
			if (release.MachinePayloadProtocol == 1)
				machinePayloads.Add(release.Version);
		}
	}
	/// <summary>
	/// Matching ignores case, as in Validate; an unknown hash throws rather than returning a
	/// sentinel.
	/// </summary>
	internal uint Select(string hash)
	{
		for (int i = 0; i < helpers.Length; i++)
			if (helpers[i].SHA256.Equals(hash, StringComparison.OrdinalIgnoreCase))
				return (uint)i;
		throw new InvalidDataException("L'auxiliaire demandé n'appartient pas au catalogue de cette installation.");
	}
	/// <summary>
	/// Requires exactly 64 ASCII hex digits of either case; null fails.
	/// </summary>
	static bool Hash(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);
}
