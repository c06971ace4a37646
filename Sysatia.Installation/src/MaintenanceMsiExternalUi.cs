/*
 * Builds a guard that holds open every file of a temporary uninstall copy and the cached
 * maintenance MSI, and proves by length and SHA-256 that they match the installed catalogue.
 * Instances come only from Protect, ProtectRecovery or their At variants, all of which run
 * ProtectAt. ProtectAt fills Descriptor, the authenticated cache path and the wrapper path, and
 * PrepareInstalledMaintenance and PrepareRecovery then rely on that state. The lease list doubles
 * as the disposed flag: Dispose empties it, and both Prepare methods then throw
 * ObjectDisposedException. MaintenanceMsiFinalization reinstalls the authenticated MSI only when
 * needed, removes the product and then deletes the retained source.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using Sysatia.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Sysatia.Installation;

public sealed class MaintenanceMsiExternalUi : IDisposable
{
	readonly string installationRoot;
	readonly PayloadManifest manifest;
	/// <summary>
	/// One lease per authenticated catalogue file, in checking order. The catalogue must contain
	/// Uninstall.exe, so a guard that was built successfully holds at least one lease, and an empty
	/// list means it has been disposed.
	/// </summary>
	readonly List<ExecutableLease> temporaryFiles = [];
	/// <summary>
	/// Full path of the cached MSI whose bytes produced Descriptor. PrepareRecoveryAt falls back to
	/// it when neither the recovery bundle copy nor the staged copy exists.
	/// </summary>
	string? authenticatedSource;
	/// <summary>
	/// Full path of the wrapper executable that was checked in place of the catalogue's
	/// Uninstall.exe; it is handed on to the recovery bundle.
	/// </summary>
	string? temporaryWrapper;
	/// <summary>
	/// Recomputed on every read from the bundle location for this root and manifest.
	/// </summary>
	public string RecoverySource => Path.Combine(MaintenanceRecoveryBundle.Location(installationRoot, manifest), "Sysatia.Maintenance.msi");
	public bool RecoveryRegistered { get; private set; }
	/// <summary>
	/// Set only by ProtectAt once every check has passed.
	/// </summary>
	public MaintenanceMsiDescriptor Descriptor { get; private set; } = null!;
	public int ProtectedFiles => temporaryFiles.Count;
	/// <summary>
	/// Private, so instances come only from ProtectAt, which fills the remaining state.
	/// </summary>
	MaintenanceMsiExternalUi(string root, PayloadManifest manifest)
	{
		installationRoot = root;
		this.manifest = manifest;
	}
	public async Task PrepareInstalledMaintenance(RemovalRecoveryToken? expectedRecovery = null, TrustedRelease[]? history = null)
	{
		// Completes an old application removal, repairs authenticated MSI metadata, then
		// decides whether the guard is still required. Unlike uninstallation, no work is
		// delegated from a wrapper under Frérèche's install directory.
		if (temporaryFiles.Count == 0) throw new ObjectDisposedException(nameof(MaintenanceMsiExternalUi));
		// Passes this guard's state to the static worker; a null history becomes an empty array.
		await PrepareInstalledMaintenanceAt(installationRoot, manifest, Descriptor,
			RecoverySource, expectedRecovery, history ?? []);
	}
	internal static async Task PrepareInstalledMaintenanceAt(string installationRoot,
		PayloadManifest manifest, MaintenanceMsiDescriptor descriptor, string recoverySource,
		RemovalRecoveryToken? expectedRecovery, TrustedRelease[] history)
	{
		// Everything below runs while installation.lock is open with FileShare.None, so a
		// concurrent opener gets a sharing-violation IOException instead of interleaving. The
		// order of checks matters: pending removal and idle checks come first, any reinstall comes
		// before the cached package is read, and the external UI check runs last against the
		// repaired state.
		InstallationLocation.RequirePhysicalPath(installationRoot);
		using IDisposable rootProtection = ExecutableLease.ProtectDirectory(installationRoot);
		// MsiInstaller keeps its install session and mutates maintenance-payload-<hash>.
		// Its exclusive lock deliberately stops the maintenance guard, so every complaint
		// and repair from that session remains serialized behind one transaction lock.
		using FileStream transaction = new(Path.Combine(installationRoot, "installation.lock"),
			FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
		// No MSI, lock or advertised state may be changed while a newer application
		// parts wrapper still needs its signed release chain to close the record.
		CandidateRemoval.RequirePendingApplicationRemovalAt(installationRoot, manifest, history,
			descriptor.Identity, expectedRecovery);
		MaintenanceMsiInstallation.RequireIdle();
		// The product is reinstalled only while Windows still advertises it, preferring the
		// recovery bundle copy and otherwise opening the retained source.
		if (WindowsMaintenanceMsiState.Instance.IsAdvertised(descriptor.Identity))
		{
			using MaintenanceMsiPackage source = PayloadRemoval.Exists(recoverySource)
				? MaintenanceMsiPackage.Verify(recoverySource, descriptor)
				: MaintenanceMsiSource.Open(installationRoot, manifest, descriptor);
			await MaintenanceMsiInstallation.Install(installationRoot, manifest, source);
		}
		// Verification against the descriptor fails if the package in the Windows cache is no
		// longer the one this guard hashed.
		using (MaintenanceMsiPackage cached = MaintenanceMsiPackage.Verify(
			MaintenanceMsiController.InstalledCache(descriptor.Identity), descriptor))
			// Read inside the serialized transaction to see the repaired external protocol.
			cached.CatalogueFor(installationRoot, manifest);
		using MaintenanceMsiController controller = MaintenanceMsiController.Protect(manifest, descriptor.Identity, installationRoot,
			Path.Combine(installationRoot, "maintenance", manifest.Version));
		// The controller, the lock and the directory protection are disposed at method end in
		// reverse declaration order.
		controller.RequireExternalUi();
	}
	public async Task PrepareRecovery()
	{
		// Opens or creates the current user's Run key, which is disposed even if preparation
		// throws.
		RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
		try { await PrepareRecoveryAt(key); }
		finally { key?.Dispose(); }
	}
	internal async Task PrepareRecoveryAt(RegistryKey key)
	{
		if (temporaryFiles.Count == 0) throw new ObjectDisposedException(nameof(MaintenanceMsiExternalUi));
		string staged = Path.Combine(installationRoot, "maintenance-sources", manifest.Version, "Sysatia.Maintenance.msi");
		// Prefers the durable recovery copy, then the copy staged under maintenance-sources for
		// this version, and last the cache path that ProtectAt hashed.
		string source = PayloadRemoval.Exists(RecoverySource) ? RecoverySource
			: PayloadRemoval.Exists(staged) ? staged
			: authenticatedSource!;
		using MaintenanceMsiPackage reverified = MaintenanceMsiPackage.VerifySignedRecoverySource(source, manifest, Descriptor.Identity, installationRoot);
		// The reverified package must yield the same descriptor as the guard, so a copy that was
		// replaced after ProtectAt is rejected.
		if (reverified.Descriptor != Descriptor)
			throw new IOException("La copie de reprise diffère de cette fabrication.");
		using MaintenanceRecoveryBundle durable = await MaintenanceRecoveryBundle.PrepareAt(
			installationRoot, manifest, Descriptor.Identity, source, temporaryWrapper);
		durable.Register(key);
		// Set only after Register returns, so a failure anywhere above leaves it false.
		RecoveryRegistered = true;
	}
	public static MaintenanceMsiExternalUi Protect(PayloadManifest manifest, MaintenanceMsiIdentity identity, string installationRoot, string runtimeDirectory, string container)
	{
		InstallPayload.RequireOrdinaryUser();
		CandidateInstall.ValidateRelease(manifest);
		string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installationRoot));
		string expectedParent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
		// The root's parent must be the user's LocalApplicationData\Programs folder. A root ending
		// in Programs\App\ is trimmed to Programs\App, whose parent matches; Programs\A\B does not
		// match.
		if (!string.Equals(Path.GetDirectoryName(root), expectedParent, StringComparison.OrdinalIgnoreCase))
			throw new IOException("L'emplacement de maintenance est inattendu.");
		MaintenanceMsiInstallation.RequireIdle();
		// Windows keeps the original package under its ProductCode, not under Frérèche's
		// selected installation directory.
		string advertisedCache = MaintenanceMsiController.InstalledCache(identity, true);
		// The MSI must sit directly in the Windows Installer folder; ProtectAt enforces this.
		return ProtectAt(manifest, identity, root, runtimeDirectory, container, advertisedCache,
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Installer"));
	}
	public static MaintenanceMsiExternalUi ProtectRecovery(PayloadManifest manifest,
		MaintenanceMsiIdentity identity, string runtimeDirectory, string container) =>
		ProtectRecoveryAt(manifest, identity,
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"Programs", "Sysatia"), runtimeDirectory, container);
	internal static MaintenanceMsiExternalUi ProtectRecoveryAt(PayloadManifest manifest,
		MaintenanceMsiIdentity identity, string root, string runtimeDirectory, string container)
	{
		using MaintenanceRecoveryBundle durable = MaintenanceRecoveryBundle.OpenAt(root, manifest, identity);
		MaintenanceMsiExternalUi protection = ProtectAt(manifest, identity, root,
			runtimeDirectory, container, durable.SourcePath,
			durable.DirectoryPath);
		// The guard's descriptor is recomputed from the bytes on disk and must equal the one
		// recorded in the bundle. The guard is disposed before throwing so its leases are
		// released.
		if (protection.Descriptor != durable.Descriptor)
		{
			protection.Dispose();
			throw new IOException("La source de reprise a changé.");
		}
		return protection;
	}
	internal static MaintenanceMsiExternalUi ProtectAt(PayloadManifest manifest, MaintenanceMsiIdentity identity,
		string root, string runtimeDirectory, string container, string cache, string cacheRoot)
	{
		// No ordinary-user filesystem operation may start here: elevating earlier could
		// attribute a later ownership failure to the wrong account and overwrite it.
		InstallPayload.RequireOrdinaryUser();
		CandidateInstall.ValidateRelease(manifest);
		root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
		string runtime = Path.TrimEndingDirectorySeparator(Path.GetFullPath(runtimeDirectory));
		string wrapper = Path.GetFullPath(container);
		string cachedMsi = Path.GetFullPath(cache);
		// Runtime and root must not contain each other, and the wrapper must lie outside both.
		// IsWithin also counts equal paths, so passing the root itself as runtime fails.
		if (IsWithin(runtime, root) || IsWithin(root, runtime) ||
			IsWithin(wrapper, root) || IsWithin(wrapper, runtime))
			throw new IOException("La désinstallation doit s'exécuter depuis sa copie temporaire distincte.");
		// The temporary wrapper is outside Frérèche precisely to avoid relocking it.
		if (!string.Equals(Path.GetDirectoryName(cachedMsi), Path.TrimEndingDirectorySeparator(Path.GetFullPath(cacheRoot)), StringComparison.OrdinalIgnoreCase) ||
			!string.Equals(Path.GetExtension(cachedMsi), ".msi", StringComparison.OrdinalIgnoreCase))
			throw new IOException("Le paquet de maintenance enregistré ne se trouve pas dans le cache Windows attendu.");
		// Opened first and kept open until ProtectAt returns; its stream is hashed later to build
		// the descriptor.
		using var authenticated = new ExecutableLease(cachedMsi);
		// Only protocol 1 is accepted.
		if (MaintenanceMsiPackage.ExternalUiProtocol(cachedMsi, identity) != 1)
			throw new IOException("Cette fabrication ne permet pas la désinstallation depuis une fenêtre indépendante.");
		var (version, leafName, authenticatedFiles) = MaintenanceMsiPackage.ReadInstalledCatalogue(cachedMsi, identity);
		// The catalogue version must equal the manifest's, and its leaf name must equal the root's
		// last segment: for a root ending in Programs\App, the leaf must be App.
		if (version != manifest.Version || leafName != Path.GetFileName(root))
			throw new IOException("Le catalogue de maintenance ne correspond pas à cette installation.");
		MaintenanceMsiController.ValidateCatalogue(authenticatedFiles, manifest);
		// Exactly one Uninstall.exe entry is required. It is the only entry checked at the wrapper
		// path rather than in the runtime folder.
		if (authenticatedFiles.Count(file => file.Path == "Uninstall.exe") != 1)
			throw new IOException("Le lanceur de désinstallation manque dans le catalogue vérifié.");
		MaintenanceMsiExternalUi guard = new(root, manifest);
		try
		{
			foreach (PayloadFile file in authenticatedFiles)
			{
				// Catalogue paths use '/' and are mapped into the runtime folder, so bin/a.dll
				// becomes runtime\bin\a.dll.
				string sourcePath = file.Path == "Uninstall.exe"
					? wrapper
					: Path.Combine(runtime, file.Path.Replace('/', Path.DirectorySeparatorChar));
				ExecutableLease lease = new(sourcePath);
				// Added before the checks, so a mismatch lets the catch dispose this lease along
				// with the earlier ones.
				guard.temporaryFiles.Add(lease);
				// Length is compared first. The hash is then read from the lease's own stream and
				// compared with the catalogue's hex digest, ignoring case.
				if (lease.Stream.Length != file.Length ||
					!Convert.ToHexString(SHA256.HashData(lease.Stream)).Equals(file.SHA256, StringComparison.OrdinalIgnoreCase))
					throw new IOException("Un fichier temporaire de désinstallation a changé : " + file.Path);
			}
			// Once every listed file has matched, the runtime folder may hold nothing else.
			// Uninstall.exe is excluded because it was checked at the wrapper path.
			RequireExactRuntime(runtime, authenticatedFiles.Where(file => file.Path != "Uninstall.exe")
				.Select(file => file.Path));
			// Rewinds the cached MSI stream so the hash covers it from the first byte.
			authenticated.Stream.Position = 0;
			// The descriptor comes from the actual bytes of the cached MSI, with both protocols
			// fixed at 1.
			MaintenanceMsiDescriptor descriptor = new(authenticated.Stream.Length,
				Convert.ToHexString(SHA256.HashData(authenticated.Stream)), identity)
			{ RetirementProtocol = 1, ExternalUiProtocol = 1 };
			MaintenanceMsiPackage.Validate(descriptor);
			string retainedSource = Path.Combine(root, "maintenance-sources", manifest.Version, "Sysatia.Maintenance.msi");
			// If a retained copy already exists under the root, its length and hash must match the
			// cached MSI; its lease is released right after the comparison.
			if (PayloadRemoval.Exists(retainedSource))
				using (var retained = new ExecutableLease(retainedSource))
					if (retained.Stream.Length != descriptor.Length ||
						!Convert.ToHexString(SHA256.HashData(retained.Stream)).Equals(descriptor.SHA256, StringComparison.OrdinalIgnoreCase))
						throw new IOException("La source de réparation diffère du cache Windows. Relancez l'installateur d'origine ; aucun retrait n'a commencé.");
			// State is set only after every check has passed, so a returned guard always has
			// Descriptor, source and wrapper filled.
			guard.Descriptor = descriptor;
			guard.authenticatedSource = cachedMsi;
			guard.temporaryWrapper = wrapper;
			return guard;
		}
		catch
		{
			// Releases every lease taken so far before rethrowing.
			guard.Dispose();
			throw;
		}
	}
	/// <summary>
	/// Appending a separator keeps a sibling such as a folder named "Sysatia2" from counting as
	/// inside "Sysatia".
	/// </summary>
	static bool IsWithin(string path, string directory) => string.Equals(path, directory, StringComparison.OrdinalIgnoreCase)
		|| path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
	// The complete release replaces the whole runtime. External repair also removes
	// obsolete files before installation, so a stale hash would otherwise pass and
	// then leave the applied uninstaller lock missing and the guard fail-closed.
	internal static void RequireExactRuntime(string root, IEnumerable<string> expected)
	{
		// Matching ignores case. Each file found must remove one entry, so an unlisted file fails
		// at once, and any entry still left at the end means a file is missing. For example,
		// runtime\sub\b.dll is matched as sub/b.dll.
		var remaining = new HashSet<string>(expected, StringComparer.OrdinalIgnoreCase);
		// A subdirectory holds no MSI byte range, but its rename and deletion still
		// needs Windows to validate ancestors before the reliable-write commit.
		var directories = new Stack<string>([root]);
		// Files and directories are counted together across the whole walk; the 20,001st entry
		// aborts it.
		int inspected = 0;
		while (directories.TryPop(out string? current))
			foreach (string path in Directory.EnumerateFileSystemEntries(current!))
			{
				if (++inspected > 20_000) throw new IOException("Le dossier temporaire de désinstallation est trop volumineux.");
				var attributes = File.GetAttributes(path);
				// Reparse points are rejected before the directory test, so a linked folder is
				// never descended into.
				if ((attributes & FileAttributes.ReparsePoint) != 0)
					throw new IOException("Un lien inattendu se trouve dans la copie temporaire.");
				// Directories are not matched against the list, so an empty subfolder passes.
				if ((attributes & FileAttributes.Directory) != 0)
					directories.Push(path);
				else if (!remaining.Remove(Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/')))
					throw new IOException("Un fichier inattendu se trouve dans la copie temporaire de désinstallation.");
			}
		if (remaining.Count != 0) throw new IOException("La copie temporaire de désinstallation est incomplète.");
	}
	public void Dispose()
	{
		// Releases leases in reverse order of acquisition and empties the list. ProtectedFiles
		// then reads zero and both Prepare methods throw; a second Dispose does nothing.
		for (int index = temporaryFiles.Count - 1; index >= 0; index--)
			temporaryFiles[index].Dispose();
		temporaryFiles.Clear();
	}
}

internal static class MaintenanceMsiFinalization
{
	// The completion runs as a fresh kernel under the original user. It may reinstall
	// only the original authenticated MSI, and removes a retained copy only after Windows
	// has forgotten its product entry.
	internal static async Task Finish(string root, PayloadManifest manifest, MaintenanceMsiDescriptor descriptor, string? source)
	{
		InstallPayload.RequireOrdinaryUser();
		MaintenanceMsiPackage.Validate(descriptor);
		if (descriptor.RetirementProtocol != 1)
			throw new IOException("Cette maintenance ne permet pas la finalisation séparée de son retrait.");
		string expectedParent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
		root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
		if (!string.Equals(Path.GetDirectoryName(root), expectedParent, StringComparison.OrdinalIgnoreCase))
			throw new IOException("L'emplacement de maintenance est inattendu.");
		MaintenanceMsiInstallation.RequireIdle();
		// When Windows already reports the product removed, nothing is reinstalled or retired, but
		// the retained source is still deleted at the end.
		if (!MaintenanceMsiCompletion.IsRemoved(descriptor.Identity))
		{
			try
			{
				// The filter catches IOException only while Windows still advertises the product.
				// In that case the authenticated MSI, taken from the given source or the retained
				// one, is installed again before retirement; otherwise the exception propagates.
				using var installed = MaintenanceMsiController.Protect(manifest, descriptor.Identity, root, Path.Combine(root, "maintenance", manifest.Version));
				installed.RequireSeparateRetirement();
			}
			catch (IOException) when (WindowsMaintenanceMsiState.Instance.IsAdvertised(descriptor.Identity))
			{
				using MaintenanceMsiPackage package = source == null ? MaintenanceMsiSource.Open(root, manifest, descriptor) : MaintenanceMsiPackage.Verify(source, descriptor);
				await MaintenanceMsiInstallation.Install(root, manifest, package);
			}
			// Runs on both the verified path and the reinstalled path.
			await MaintenanceMsiRetirement.RemoveVerified(root, manifest, descriptor.Identity, descriptor.Identity.ProductCode, true);
		}
		// Runs last, after Windows no longer lists the product, whether or not this call had to
		// retire it.
		await MaintenanceMsiSource.Remove(root, manifest, descriptor);
	}
}
