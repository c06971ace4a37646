/*
 * Repairs an installed maintenance MSI by running msiexec again against a verified package, either
 * when Windows reports the product as advertised or when its separate per-user uninstall entry is
 * missing or fails its check. Both public entry points check the user and that no installation is
 * running, then go through RepairVerified, which wraps RepairCore in a diagnostic observation.
 * RepairCore first leases and hashes every catalogued maintenance file and holds those leases for
 * the whole repair. It then creates a durable log file, runs msiexec and waits for it, and after
 * success checks the installed state again through MaintenanceMsiController. Any mismatch or
 * non-zero exit becomes an IOException.
 */
namespace Sysatia.Installation;

using System.IO;
using System.Security.Cryptography;
using Sysatia.Diagnostics;
using Microsoft.Win32;

internal static class MaintenanceMsiRecovery
{
  /// <summary>
  /// Opens a lease on each file the package catalogue lists under root/maintenance/&lt;version&gt;
  /// and checks its length and SHA-256 against the catalogue entry. The returned object keeps every
  /// lease until it is disposed, so the caller works with files that were verified and stay leased.
  /// If any file differs or cannot be opened, the leases taken so far are released before the
  /// exception propagates.
  /// </summary>
  internal static IDisposable ProtectRestoredFiles(
    string root,
    PayloadManifest manifest,
    MaintenanceMsiPackage package
  )
  {
    PayloadFile[] catalogue = package.CatalogueFor(root, manifest);
    Files files = new();
    try
    {
      foreach (PayloadFile entry in catalogue)
      {
        // Catalogue paths use forward slashes and are converted to the local separator, so
        // "bin/a.dll" becomes "bin\a.dll" on Windows.
        string path = Path.Combine(
          root,
          "maintenance",
          manifest.Version,
          entry.Path.Replace('/', Path.DirectorySeparatorChar)
        );
        ExecutableLease lease = new(path);
        // The lease is added before the check so that the catch below also disposes it when the
        // comparison throws.
        files.Leases.Add(lease);
        // Convert.ToHexString yields upper-case hex, so the comparison ignores case and accepts a
        // catalogue hash stored in either case.
        if (
          lease.Stream.Length != entry.Length
          || !Convert
            .ToHexString(SHA256.HashData(lease.Stream))
            .Equals(entry.SHA256, StringComparison.OrdinalIgnoreCase)
        )
        {
          throw new IOException(
            "Un fichier de maintenance a changé. Il est conservé avant toute réparation : "
              + entry.Path
          );
        }
      }
      return files;
    }
    catch
    {
      files.Dispose();
      throw;
    }
  }

  /// <summary>
  /// Refuses to run unless Windows reports the package identity as advertised, so this path never
  /// repairs a product in any other state.
  /// </summary>
  internal static async Task RepairAdvertised(
    string root,
    PayloadManifest manifest,
    MaintenanceMsiPackage package
  )
  {
    InstallPayload.RequireOrdinaryUser();
    MaintenanceMsiInstallation.RequireIdle();
    if (!WindowsMaintenanceMsiState.Instance.IsAdvertised(package.Descriptor.Identity))
    {
      throw new IOException(
        "L'état Windows ne correspond pas à la reprise de maintenance vérifiée."
      );
    }
    await RepairVerified(root, manifest, package, advertised: true);
  }

  /// <summary>
  /// Returns false at once for any protocol other than 1. Otherwise it returns true when the
  /// per-user uninstall key is missing or fails the non-repair check.
  /// </summary>
  internal static bool ExternalEntryNeedsRepair(
    string root,
    PayloadManifest manifest,
    MaintenanceMsiPackage package
  )
  {
    if (package.Descriptor.ExternalUiProtocol != 1)
    {
      return false;
    }
    string displayName = MaintenanceMsiPackage.VisibleEntryName(
      package.Path,
      package.Descriptor.Identity
    );
    using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
      MaintenanceMsiApplicationEntry.KeyPath(package.Descriptor.Identity)
    );
    // The first check runs with repair set and may throw before the entry is judged; the
    // second check, without repair, decides the answer.
    MaintenanceMsiApplicationEntry.Require(
      key,
      root,
      manifest,
      package.Descriptor.Identity,
      displayName,
      repair: true
    );
    // A missing key needs repair, provided the repair-mode check above did not already throw.
    if (key is null)
    {
      return true;
    }
    try
    {
      MaintenanceMsiApplicationEntry.Require(
        key,
        root,
        manifest,
        package.Descriptor.Identity,
        displayName,
        repair: false
      );
      return false;
    }
    catch (IOException)
    {
      // Only an IOException counts as needing repair; any other exception propagates to the
      // caller.
      return true;
    }
  }

  /// <summary>
  /// The controller guard used for the separate-retirement check is released before the repair
  /// starts. When the entry no longer needs repair, the method returns without running msiexec.
  /// </summary>
  internal static async Task RepairExternalEntry(
    string root,
    PayloadManifest manifest,
    MaintenanceMsiPackage package
  )
  {
    InstallPayload.RequireOrdinaryUser();
    MaintenanceMsiInstallation.RequireIdle();
    if (package.Descriptor.ExternalUiProtocol != 1)
    {
      throw new IOException("Cette maintenance n'utilise pas l'entrée indépendante.");
    }
    using (
      var preflight = MaintenanceMsiController.Protect(
        manifest,
        package.Descriptor.Identity,
        root,
        Path.Combine(root, "maintenance", manifest.Version)
      )
    )
    {
      preflight.RequireSeparateRetirement();
    }
    if (!ExternalEntryNeedsRepair(root, manifest, package))
    {
      return;
    }
    await RepairVerified(root, manifest, package, advertised: false);
  }

  private static Task RepairVerified(
    string root,
    PayloadManifest manifest,
    MaintenanceMsiPackage package,
    bool advertised
  ) =>
    InstallationDiagnostics.Observe(
      "install-maintenance-repair",
      () => RepairCore(root, manifest, package, advertised)
    );

  private static async Task RepairCore(
    string root,
    PayloadManifest manifest,
    MaintenanceMsiPackage package,
    bool advertised
  )
  {
    // The result is discarded, but the call still runs the repair-mode entry check, which can
    // throw before any file is leased or msiexec starts.
    _ = ExternalEntryNeedsRepair(root, manifest, package);
    using IDisposable restored = ProtectRestoredFiles(root, manifest, package);
    // Each repair writes to its own log because the name contains a fresh GUID; CreateNew below
    // fails rather than reuse an existing file.
    string log = Path.Combine(
      root,
      "maintenance-repair-" + Guid.NewGuid().ToString("N") + ".log"
    );
    using (var evidence = new FileStream(log, FileMode.CreateNew, FileAccess.Write, FileShare.None))
    {
      // The repair does not begin if the diagnostic evidence is not durable.
      evidence.Flush(flushToDisk: true);
    }
    // msiexec is taken by full path from the system directory, without the shell and without a
    // window.
    var start = new System.Diagnostics.ProcessStartInfo(
      Path.Combine(Environment.SystemDirectory, "msiexec.exe")
    )
    {
      UseShellExecute = false,
      CreateNoWindow = true,
    };
    // /qn runs without UI and /norestart suppresses a reboot, so the outcome shows only through
    // the exit code and the verbose /l*v log.
    string[] arguments =
    [
      "/i",
      package.Path,
      "ADDLOCAL=Maintenance",
      "REINSTALLMODE=pmu",
      "/qn",
      "/norestart",
      "/l*v",
      log,
    ];
    foreach (string argument in arguments)
    {
      start.ArgumentList.Add(argument);
    }
    // For a product that is not advertised, REINSTALL=Maintenance is added to ADDLOCAL so that the
    // existing feature is reinstalled.
    if (!advertised)
    {
      start.ArgumentList.Add("REINSTALL=Maintenance");
    }
    DiagnosticEvents.Record("install-maintenance-repair", "started", null, null, "none", null, null);
    using System.Diagnostics.Process process =
      System.Diagnostics.Process.Start(start)
      ?? throw new IOException("Windows n'a pas pu reprendre la maintenance.");
    await process.WaitForExitAsync();
    // Any non-zero exit code is reported as a native MSI failure that names the log; the file
    // leases are released as the exception leaves.
    if (process.ExitCode != 0)
    {
      throw InstallationDiagnostics.NativeFailure<IOException>(
        new IOException(
          $"La réparation de maintenance reste à terminer (Windows {process.ExitCode}). Journal : {log}"
        ),
        "install-maintenance-repair",
        "msi",
        process.ExitCode
      );
    }
    // After a zero exit, a new controller guard confirms the visible application entry and
    // separate retirement. If either check throws, no "ok" event is recorded.
    using (
      var installed = MaintenanceMsiController.Protect(
        manifest,
        package.Descriptor.Identity,
        root,
        Path.Combine(root, "maintenance", manifest.Version)
      )
    )
    {
      installed.RequireVisibleApplicationEntry();
      installed.RequireSeparateRetirement();
      DiagnosticEvents.Record("install-maintenance-repair", "ok", null, null, "none", process.ExitCode, "msi");
    }
  }

  /// <summary>
  /// Releases the leases in reverse order of acquisition and then empties the list, so a second
  /// Dispose does nothing.
  /// </summary>
  private sealed class Files : IDisposable
  {
    internal List<ExecutableLease> Leases { get; } = [];

    public void Dispose()
    {
      for (int index = Leases.Count - 1; index >= 0; index--)
      {
        Leases[index].Dispose();
      }
      Leases.Clear();
    }
  }
}
