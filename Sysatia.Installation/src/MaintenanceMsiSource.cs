/*
 * Keeps a verified copy of each version's maintenance MSI under
 * root/maintenance-sources/<version>/Sysatia.Maintenance.msi so it can be reopened for repair or
 * reinstall. Save copies the MSI to a temporary file, verifies it and moves it into place. Open
 * verifies the stored file again against the descriptor and the manifest catalogue. RemoveAt
 * deletes the file and its empty folders only after Windows reports the product removed, both
 * before and after the external entry is cleaned up.
 */
namespace Sysatia.Installation;

using System.ComponentModel;
using System.IO;

internal static class MaintenanceMsiSource
{
  private static string Location(string root, PayloadManifest manifest)
  {
    // The release is validated before its Version is used as a folder name.
    CandidateInstall.ValidateRelease(manifest);
    return Path.Combine(
      Path.GetFullPath(root),
      "maintenance-sources",
      manifest.Version,
      "Sysatia.Maintenance.msi"
    );
  }

  internal static async Task<MaintenanceMsiPackage> Save(
    string root,
    PayloadManifest manifest,
    MaintenanceMsiPackage source
  )
  {
    // Called only for its check: the source must match this manifest before anything is written.
    source.CatalogueFor(root, manifest);
    string destination = Location(root, manifest);
    using IDisposable rootGuard = ExecutableLease.ProtectDirectory(root);
    string sources = Path.GetDirectoryName(Path.GetDirectoryName(destination))!;
    Directory.CreateDirectory(sources);
    using IDisposable sourcesGuard = ExecutableLease.ProtectDirectory(sources);
    string directory = Path.GetDirectoryName(destination)!;
    Directory.CreateDirectory(directory);
    using IDisposable versionGuard = ExecutableLease.ProtectDirectory(directory);
    // An existing destination is never overwritten; it is reopened, and Open's verification
    // decides whether it is accepted.
    if (PayloadRemoval.Exists(destination))
    {
      return Open(root, manifest, source.Descriptor);
    }
    // The temporary file sits in the version folder, so the final move stays within one directory.
    string temporary = System.IO.Path.Combine(
      directory,
      "preparing-" + Guid.NewGuid().ToString("N") + ".msi"
    );
    try
    {
      using (var input = new ExecutableLease(source.Path))
      using (
        var output = new FileStream(
          temporary,
          FileMode.CreateNew,
          FileAccess.Write,
          FileShare.None
        )
      )
      {
        await input.Stream.CopyToAsync(output);
        // The copy is flushed to disk before it is verified and renamed.
        output.Flush(flushToDisk: true);
      }
      // The copy is checked against the descriptor and the catalogue before it appears under the
      // final name.
      using (var verified = MaintenanceMsiPackage.Verify(temporary, source.Descriptor))
      {
        verified.CatalogueFor(root, manifest);
      }
      File.Move(temporary, destination);
    }
    finally
    {
      // The temporary copy remains only if the copy, its check or the move failed; it goes, so
      // that removal can delete the version folder.
      if (File.Exists(temporary)) File.Delete(temporary);
    }
    return Open(root, manifest, source.Descriptor);
  }

  /// <summary>
  /// The caller owns the returned package; if the catalogue check fails, the package is disposed
  /// here and the exception is rethrown.
  /// </summary>
  internal static MaintenanceMsiPackage Open(
    string root,
    PayloadManifest manifest,
    MaintenanceMsiDescriptor descriptor
  )
  {
    var package = MaintenanceMsiPackage.Verify(
      Location(root, manifest),
      descriptor
    );
    try
    {
      package.CatalogueFor(root, manifest);
      return package;
    }
    catch
    {
      package.Dispose();
      throw;
    }
  }

  /// <summary>
  /// Passes the live Windows state and the residual-entry removal into RemoveAt.
  /// </summary>
  internal static Task Remove(
    string root,
    PayloadManifest manifest,
    MaintenanceMsiDescriptor descriptor
  ) =>
    RemoveAt(
      root,
      manifest,
      descriptor,
      WindowsMaintenanceMsiState.Instance,
      removeEntry: () =>
        MaintenanceMsiApplicationEntry.RemoveResidual(
          root,
          manifest,
          descriptor
        )
    );

  /// <summary>
  /// The Windows state is checked both before and after the entry removal. The source is therefore
  /// kept while the product is present and also when an installation starts in between.
  /// </summary>
  internal static async Task RemoveAt(
    string root,
    PayloadManifest manifest,
    MaintenanceMsiDescriptor descriptor,
    IMaintenanceMsiState state,
    Action removeEntry
  )
  {
    MaintenanceMsiPackage.Validate(descriptor);
    if (!state.IsRemoved(descriptor.Identity))
    {
      throw new IOException(
        "La source de réparation est conservée jusqu'à la fin du retrait Windows."
      );
    }
    string path = Location(root, manifest);
    // A missing file is not an error: the entry cleanup and the second state check still run, and
    // then the method returns.
    bool file = PayloadRemoval.Exists(path);
    if (file)
    {
      using (Open(root, manifest, descriptor))
      {
        // Open proves that this exact application manifest owns the file.
      }
    }
    // Only protocol-1 packages have a residual entry to remove, and the state must confirm that it
    // is gone.
    if (descriptor.ExternalUiProtocol == 1)
    {
      removeEntry();
      if (state.HasExternalApplicationEntry(descriptor.Identity))
      {
        throw new IOException(
          "L'entrée de désinstallation reste présente ; le nettoyage n'est pas terminé."
        );
      }
    }
    if (!state.IsRemoved(descriptor.Identity))
    {
      throw new IOException(
        "Une installation Windows a commencé ; la source est conservée."
      );
    }
    if (!file)
    {
      return;
    }
    // The file is deleted as a known file with the descriptor's length and hash.
    await PayloadRemoval.RemoveKnownFile(
      path,
      new PayloadFile(
        Path.GetFileName(path),
        descriptor.Length,
        descriptor.SHA256
      )
    );
    // The version folder is tried first and the sources folder second, since the outer folder can
    // only be empty once the inner one is gone.
    foreach (string directory in new[]
    {
      Path.GetDirectoryName(path)!,
      Path.GetDirectoryName(Path.GetDirectoryName(path))!,
    })
    {
      try
      {
        PayloadRemoval.RemoveEmptyDirectory(directory);
      }
      catch (Win32Exception error) when (error.NativeErrorCode == 145)
      {
        // Another verified Frérèche edition/version may legitimately share this cache.
      }
    }
  }
}
