/*
 * Installs or repairs the maintenance MSI from an authenticated package under the user's
 * LocalApplicationData\Programs root. Install wraps the work in a diagnostics observer.
 * InstallCore first saves a retained copy of the package, then either runs a fresh silent msiexec
 * install, when Windows reports the product removed, or repairs the existing installation. Both
 * paths end by checking the installed result through MaintenanceMsiController. RequireIdle refuses
 * to start while another Windows installation is running.
 */
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using Sysatia.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Sysatia.Installation;

public static class MaintenanceMsiInstallation
{
	/// <summary>
	/// Observed under the install-maintenance label, the same label used by the events inside
	/// InstallCore.
	/// </summary>
	public static Task Install(string root, PayloadManifest manifest, MaintenanceMsiPackage package) =>
		InstallationDiagnostics.Observe("install-maintenance", () => InstallCore(root, manifest, package));
	private static async Task InstallCore(string root, PayloadManifest manifest, MaintenanceMsiPackage package)
	{
		// Installe ou répare la maintenance depuis un paquet authentifié.
		InstallPayload.RequireOrdinaryUser();
		CandidateInstall.ValidateRelease(manifest);
		root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
		string expectedParent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
		if (!string.Equals(Path.GetDirectoryName(root), expectedParent, StringComparison.OrdinalIgnoreCase))
			throw new IOException("L'emplacement de maintenance est inattendu.");
		InstallationLocation.RequirePhysicalPath(root);
		using var rootProtection = ExecutableLease.ProtectDirectory(root);
		// The catalogue is read for this root before the idle check and before anything is saved.
		PayloadFile[] files = package.CatalogueFor(root, manifest);
		RequireIdle();
		// Une réparation change le catalogue du paquet advertisé ; l'ancien doit être
		// retiré uniquement après une copie strictement équivalente au cache actif.
		MaintenanceMsiRecovery.ExternalEntryNeedsRepair(root, manifest, package);
		using MaintenanceMsiPackage retained = await MaintenanceMsiSource.Save(root, manifest, package);
		// msiexec is given the retained copy's path, not the package that was passed in.
		string retainedMsi = retained.Path;
		string target = Path.Combine(root, "maintenance", manifest.Version);
		// Fresh install path, taken only when Windows reports the product removed. It returns on
		// success, so the repair code below runs only for an installed product.
		if (MaintenanceMsiCompletion.IsRemoved(package.Descriptor.Identity))
		{
			var directories = new List<IDisposable>();
			try
			{
				// Account for the delegated maintenance transaction, which briefly contains a
				// second mutable directory for every parent not already created by the active entry.
				var retainedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				// Collects every ancestor of each target file up to, but not including, root. For
				// target root\maintenance\1.2 and file bin/a.dll, that adds
				// root\maintenance\1.2\bin, root\maintenance\1.2 and root\maintenance.
				foreach (PayloadFile retainedFile in files)
					for (string? directory = Path.GetDirectoryName(Path.Combine(target, retainedFile.Path.Replace('/', Path.DirectorySeparatorChar))); directory != null && !string.Equals(directory, root, StringComparison.OrdinalIgnoreCase); directory = Path.GetDirectoryName(directory))
						retainedDirectories.Add(directory);
				// Only directories that already exist are protected; missing ones are skipped.
				foreach (string directory in retainedDirectories)
					if (Directory.Exists(directory))
						directories.Add(ExecutableLease.ProtectDirectory(directory));
				// Any file or folder already at a target path aborts before msiexec runs, leaving
				// the existing content in place.
				foreach (var file in files)
					if (File.Exists(Path.Combine(target, file.Path.Replace('/', Path.DirectorySeparatorChar))) || Directory.Exists(Path.Combine(target, file.Path.Replace('/', Path.DirectorySeparatorChar))))
						throw new IOException("Des fichiers sont déjà présents à l'emplacement de maintenance. Ils ont été conservés.");
				// A fresh GUID name with CreateNew fails rather than reuse an existing file. The
				// empty log is flushed to disk before msiexec writes to it.
				string log = Path.Combine(root, $"maintenance-install-{Guid.NewGuid():N}.log");
				using (var sentinel = new FileStream(log, FileMode.CreateNew, FileAccess.Write, FileShare.None))
					sentinel.Flush(true);
				var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe")) { UseShellExecute = false, CreateNoWindow = true };
				// Silent install with no restart and a verbose log. Passing arguments through
				// ArgumentList keeps paths that contain spaces as single arguments.
				foreach (string argument in new[] { "/i", retainedMsi, "/qn", "/norestart", "/l*v", log })
					start.ArgumentList.Add(argument);
				DiagnosticEvents.Record("install-maintenance", "started");
				using var process = Process.Start(start) ?? throw new IOException("Windows n'a pas pu démarrer l'installation de maintenance.");
				await process.WaitForExitAsync();
				// Any nonzero exit code is reported as a failure together with the log path.
				if (process.ExitCode != 0)
					throw InstallationDiagnostics.NativeFailure(new IOException($"L'installation de maintenance reste à terminer (Windows {process.ExitCode}). Journal : {log}"), "install-maintenance", "msi", process.ExitCode);
				// Success is confirmed through the controller, not by the exit code alone.
				using var verified = MaintenanceMsiController.Protect(manifest, package.Descriptor.Identity, root, target);
				if (package.Descriptor.ExternalUiProtocol == 1)
					verified.RequireVisibleApplicationEntry();
				DiagnosticEvents.Record("install-maintenance", "ok", null, null, "none", process.ExitCode, "msi");
				return;
			}
			finally
			{
				// Directory protections are released in reverse order whether the install
				// succeeded or failed.
				for (int index = directories.Count - 1; index >= 0; index--)
					directories[index].Dispose();
			}
		}
		// Repair path: an IOException from Protect is handled only while Windows still advertises
		// the product; otherwise it propagates.
		try
		{
			using var _ = MaintenanceMsiController.Protect(manifest, package.Descriptor.Identity, root, target);
		}
		catch (IOException) when (WindowsMaintenanceMsiState.Instance.IsAdvertised(package.Descriptor.Identity))
		{
			// Repair whole legacy targets before replacing Windows' sole authenticated
			// package; the relevant rollback data is still in Windows' original cache.
			await MaintenanceMsiRecovery.RepairAdvertised(root, manifest, retained);
		}
		// With the external UI protocol, the visible entry is repaired if needed and then checked
		// through a freshly opened controller.
		if (package.Descriptor.ExternalUiProtocol == 1)
		{
			if (MaintenanceMsiRecovery.ExternalEntryNeedsRepair(root, manifest, retained))
				await MaintenanceMsiRecovery.RepairExternalEntry(root, manifest, retained);
			using var visible = MaintenanceMsiController.Protect(manifest, package.Descriptor.Identity, root, target);
			visible.RequireVisibleApplicationEntry();
		}
	}
	internal static void RequireIdle()
	{
		// Throws instead of waiting, so callers fail early while another installation is running.
		if (!MaintenanceMsiCompletion.IsInstallerIdle())
			throw new IOException("Windows termine une autre installation. Attendez sa fin puis relancez Frérèche.");
	}
}
