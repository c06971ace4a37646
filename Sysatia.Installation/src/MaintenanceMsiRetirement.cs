/*
 * Retires earlier MSI-based maintenance releases in favour of a replacement and, before uninstall,
 * checks that none of them remain. RetireWithRelease validates the history and requires the
 * current installation's application entry. It then handles each earlier release that has MSI
 * maintenance. Releases already removed only have their payload and saved source released. For the
 * others it verifies the release, reinstalling from the saved source when needed. It then releases
 * the payload, uninstalls the product with msiexec and finally removes the source. RemoveVerified
 * is also called with finalization set, which changes the diagnostic name, the log prefix and
 * whether UPGRADINGPRODUCTCODE is passed.
 */
namespace Sysatia.Installation;

using System.Diagnostics;
using System.IO;
using Sysatia.Diagnostics;
using Microsoft.Win32;

public static class MaintenanceMsiRetirement
{
  /// <summary>
  /// Supplies HistoricalMachinePayload.Release as the payload step; RetireWithRelease takes that
  /// step as a delegate so a different one can be passed.
  /// </summary>
  public static Task Retire(
    string root,
    PayloadManifest current,
    MaintenanceMsiIdentity replacement,
    TrustedRelease[] history
  ) =>
    RetireWithRelease(
      root,
      current,
      replacement,
      history,
      HistoricalMachinePayload.Release
    );

  internal static async Task RetireWithRelease(
    string root,
    PayloadManifest current,
    MaintenanceMsiIdentity replacement,
    TrustedRelease[] history,
    Func<string, PayloadManifest, Task> releasePayload
  )
  {
    InstallPayload.RequireOrdinaryUser();
    ReleaseHistory.Validate(current, history);
    // When no release declares MSI maintenance, the method returns before any path or Windows
    // state is touched.
    TrustedRelease[] msiReleases = [.. history.Where(release => release.MsiMaintenance is not null)];
    if (msiReleases.Length == 0)
    {
      return;
    }
    // Product codes are compared ignoring case, so a code that differs from the replacement only
    // in letter case is still refused.
    if (
      msiReleases.Any(release => string.Equals(
        release.MsiMaintenance!.Identity.ProductCode,
        replacement.ProductCode,
        StringComparison.OrdinalIgnoreCase
      ))
    )
    {
      throw new IOException("Une ancienne maintenance ne peut pas être son propre remplacement.");
    }
    // Root is made absolute with no trailing separator, so "C:\App\" and "C:\App" give the same
    // maintenance paths.
    root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    // The current installation stays guarded for the whole loop, so every old release is retired
    // while that guard is held.
    using var installed = MaintenanceMsiController.Protect(
      current,
      replacement,
      root,
      Path.Combine(root, "maintenance", current.Version)
    );
    installed.RequireVisibleApplicationEntry();
    foreach (TrustedRelease release in msiReleases)
    {
      MaintenanceMsiIdentity identity = release.MsiMaintenance!.Identity;
      // This check is repeated for each release because each earlier iteration may itself have
      // started msiexec.
      MaintenanceMsiInstallation.RequireIdle();
      // A release that Windows already reports as removed skips the checks and the uninstall; only
      // its payload and saved source are cleaned up.
      if (MaintenanceMsiCompletion.IsRemoved(identity))
      {
        await releasePayload(root, release.Manifest);
        await MaintenanceMsiSource.Remove(root, release.Manifest, release.MsiMaintenance);
        continue;
      }
      try
      {
        using var old = MaintenanceMsiController.Protect(
          release.Manifest,
          identity,
          root,
          Path.Combine(root, "maintenance", release.Manifest.Version)
        );
        old.RequireSeparateRetirement();
      }
      catch (IOException) when (WindowsMaintenanceMsiState.Instance.IsAdvertised(identity))
      {
        // The saved source is reinstalled only when the check fails while Windows reports the
        // product as advertised. Any other IOException propagates and stops the loop.
        using var source = MaintenanceMsiSource.Open(root, release.Manifest, release.MsiMaintenance);
        await MaintenanceMsiInstallation.Install(root, release.Manifest, source);
      }
      // The order is payload release, then msiexec removal, then source removal, and source
      // removal refuses to run while Windows still reports the product.
      await releasePayload(root, release.Manifest);
      await RemoveVerified(root, release.Manifest, identity, replacement.ProductCode);
      await MaintenanceMsiSource.Remove(root, release.Manifest, release.MsiMaintenance);
    }
  }

  internal static Task RemoveVerified(
    string root,
    PayloadManifest manifest,
    MaintenanceMsiIdentity identity,
    string replacementCode,
    bool finalization = false
  ) =>
    InstallationDiagnostics.Observe(
      finalization ? "uninstall-cleanup" : "install-maintenance-retire",
      () => RemoveCore(root, manifest, identity, replacementCode, finalization)
    );

  private static async Task RemoveCore(
    string root,
    PayloadManifest manifest,
    MaintenanceMsiIdentity identity,
    string replacementCode,
    bool finalization
  )
  {
    string diagnosticOperation =
      finalization ? "uninstall-cleanup" : "install-maintenance-retire";
    MaintenanceMsiInstallation.RequireIdle();
    bool formerExternalUi;
    using (
      var old = MaintenanceMsiController.Protect(
        manifest,
        identity,
        root,
        Path.Combine(root, "maintenance", manifest.Version)
      )
    )
    {
      // The check and the UsesExternalUi read both happen under the controller guard, which is
      // released before msiexec runs.
      old.RequireSeparateRetirement();
      formerExternalUi = old.UsesExternalUi;
    }
    string log = Path.Combine(
      root,
      (finalization ? "maintenance-finalize-" : "maintenance-retire-") + Guid.NewGuid().ToString("N") + ".log"
    );
    using (var evidence = new FileStream(log, FileMode.CreateNew, FileAccess.Write, FileShare.None))
    {
      // Retirement does not begin if its mandatory evidence is not durable.
      evidence.Flush(flushToDisk: true);
    }
    var start = new System.Diagnostics.ProcessStartInfo(
      Path.Combine(Environment.SystemDirectory, "msiexec.exe")
    )
    {
      UseShellExecute = false,
      CreateNoWindow = true,
    };
    // /x uninstalls by product code without UI or reboot and writes a verbose log to the file
    // created above.
    string[] arguments = ["/x", identity.ProductCode, "/qn", "/norestart", "/l*v", log];
    foreach (string argument in arguments)
    {
      start.ArgumentList.Add(argument);
    }
    // Every ordinary retirement passes the replacement's code. During finalization the code is
    // passed only when the old package did not use the external UI.
    if (!finalization || !formerExternalUi)
    {
      start.ArgumentList.Add("UPGRADINGPRODUCTCODE=" + replacementCode);
    }
    DiagnosticEvents.Record(diagnosticOperation, "started", null, null, "none", null, null);
    using System.Diagnostics.Process process =
      System.Diagnostics.Process.Start(start)
      ?? throw new IOException("Windows n'a pas pu retirer l'ancienne maintenance.");
    await process.WaitForExitAsync();
    // A zero exit is not enough, because Windows must also report the product removed. A zero exit
    // with the product still present is tagged by phase only, while a non-zero exit is tagged as a
    // native MSI failure with its code.
    if (process.ExitCode != 0 || !MaintenanceMsiCompletion.IsRemoved(identity))
    {
      var failure = new IOException(
        $"Le retrait des fichiers de maintenance reste à terminer (Windows {process.ExitCode}). Vos documents sont conservés. Journal : {log}"
      );
      throw process.ExitCode == 0
        ? InstallationDiagnostics.AtPhase<IOException>(failure, diagnosticOperation)
        : InstallationDiagnostics.NativeFailure<IOException>(
            failure,
            diagnosticOperation,
            "msi",
            process.ExitCode
          );
    }
    DiagnosticEvents.Record(diagnosticOperation, "ok", null, null, "none", process.ExitCode, "msi");
  }

  public static void RequireHistoryRetired(
    PayloadManifest current,
    TrustedRelease[] history
  ) =>
    RequireHistoryRetiredAt(
      current,
      history,
      MaintenanceMsiCompletion.IsRegistered,
      MaintenanceMsiApplicationEntry.Exists
    );

  /// <summary>
  /// Validates the history, then throws if any release with MSI maintenance is still registered. It
  /// also throws if such a release uses protocol 1 and still has its external entry, and that entry
  /// is consulted only for protocol 1. Releases without MSI maintenance are ignored.
  /// </summary>
  internal static void RequireHistoryRetiredAt(
    PayloadManifest current,
    TrustedRelease[] history,
    Func<MaintenanceMsiIdentity, bool> registered,
    Func<MaintenanceMsiIdentity, bool> externalEntry
  )
  {
    ReleaseHistory.Validate(current, history);
    if (
      history.Any(release =>
        release.MsiMaintenance is not null
        && (
          registered(release.MsiMaintenance.Identity)
          || release.MsiMaintenance.ExternalUiProtocol == 1
            && externalEntry(release.MsiMaintenance.Identity)
        )
      )
    )
    {
      throw new IOException(
        "Une mise à jour de Frérèche reste à terminer. Relancez son dernier installateur avant de désinstaller ; vos documents sont conservés."
      );
    }
  }
}
