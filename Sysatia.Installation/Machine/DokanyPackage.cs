using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using static Sysatia.Installation.DokanyRemovalStatus;

namespace Sysatia.Installation;

/// <summary>
/// The Dokany driver, through the Windows Installer package this build carries: installed when
/// missing, upgraded on request, removed on request. Windows Installer's 3010 asks for a restart.
/// </summary>
internal static class DokanyPackage
{
    private const int Restart = 3010, UnknownProduct = 1605, InstalledState = 5;

    internal static async Task<int> EnsureInstalled()
    {
        if (ServicePresent()) return 0;
        using Package package = await Package.Extract();
        return Installed(await Msiexec("/i", package.Lease.Path));
    }

    internal static async Task<MachineReceipt> Upgrade(bool consent)
    {
        if (!consent) throw new InvalidOperationException("L'accord pour la mise à niveau de Dokany est nécessaire.");
        using Package package = await Package.Extract();
        if (MsiQueryProductStateW(package.ProductCode) == InstalledState) return new(0);
        return new(Installed(await Msiexec("/i", package.Lease.Path)));
    }

    private static int Installed(int code) => code is 0 or Restart ? code
        : throw new Win32Exception(code, FormattableString.Invariant($"L'installation de Dokany a échoué ({code})."));

    /// <summary>
    /// Only the Dokany this build installs is removed; another one is Unsupported. The request's
    /// earlier run decides what a second run means: an attempt whose end is unknown asks for
    /// confirmation (the next run is that confirmation), a driver back after its removal was
    /// Reinstalled, a pending restart stays pending until Windows has restarted.
    /// </summary>
    internal static async Task<MachineReceipt> Remove(string request, bool consent)
    {
        if (!consent) return new(0, nameof(Skipped), 0);
        using Package package = await Package.Extract();
        bool installed = MsiQueryProductStateW(package.ProductCode) == InstalledState;
        string? earlier = MachineRequests.Read(request, MachineOperation.RemoveDokany);
        (DokanyRemovalStatus status, int code) = earlier switch
        {
            MachineRequests.Attempted when installed => (ConfirmationRequired, 0),
            nameof(Removed) or nameof(Absent) when installed => (Reinstalled, 0),
            nameof(RestartRequired) or nameof(AcceptedRestartRequired) when installed || ServicePresent() => (Enum.Parse<DokanyRemovalStatus>(earlier), Restart),
            _ when installed => await Uninstall(request, package),
            _ => (!ServicePresent() ? Absent : earlier is null ? Unsupported : ResidualService, 0),
        };
        MachineRequests.Write(request, MachineOperation.RemoveDokany, status.ToString());
        return new(status is RestartRequired or AcceptedRestartRequired ? Restart : 0, status.ToString(), code);
    }

    /// <summary>
    /// A failure keeps the installer's failing code, with the helper's own exit code 0.
    /// </summary>
    private static async Task<(DokanyRemovalStatus, int)> Uninstall(string request, Package package)
    {
        MachineRequests.Write(request, MachineOperation.RemoveDokany, MachineRequests.Attempted);
        int code = await Msiexec("/x", package.ProductCode);
        return code switch
        {
            0 => (ServicePresent() ? ResidualService : Removed, 0),
            Restart => (AcceptedRestartRequired, Restart),
            UnknownProduct => (Absent, 0),
            _ => (Failed, code),
        };
    }

    private static async Task<int> Msiexec(string action, string package)
    {
        ProcessStartInfo start = new(Path.Combine(Environment.SystemDirectory, "msiexec.exe")) { UseShellExecute = false, CreateNoWindow = true };
        foreach (string argument in new[] { action, package, "/qn", "/norestart" }) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start) ?? throw new IOException("Windows n'a pas démarré Windows Installer.");
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    private static bool ServicePresent() => WindowsInstallationSystem.DriverServiceState() is not null;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductStateW(string product);

    /// <summary>
    /// The embedded package, written out and then held under a lease, its bytes checked against
    /// the embedded ones, while Windows Installer reads it; the file is deleted afterwards.
    /// </summary>
    private sealed class Package : IDisposable
    {
        private Package(ExecutableLease lease, string productCode)
        {
            Lease = lease;
            ProductCode = productCode;
        }

        internal ExecutableLease Lease { get; }

        internal string ProductCode { get; }

        internal static async Task<Package> Extract()
        {
            using Stream embedded = typeof(DokanyPackage).Assembly.GetManifestResourceStream("Sysatia.Machine.Dokany.msi")
                ?? throw new IOException("Cette fabrication ne contient pas le pilote Dokany.");
            byte[] expected = await SHA256.HashDataAsync(embedded);
            embedded.Position = 0;
            string path = Path.Combine(Path.GetTempPath(), $"Sysatia.Dokany.{Guid.NewGuid():N}.msi");
            await using (FileStream output = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await embedded.CopyToAsync(output);
                output.Flush(true);
            }
            ExecutableLease lease = new(path);
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(lease.Stream), expected))
                    throw new IOException("Le paquet Dokany a changé avant son installation.");
                return new(lease, MaintenanceMsiPackage.ReadProperty(path, "ProductCode")
                    ?? throw new IOException("Le paquet Dokany ne nomme pas son produit."));
            }
            catch
            {
                lease.Dispose();
                File.Delete(path);
                throw;
            }
        }

        public void Dispose()
        {
            Lease.Dispose();
            File.Delete(Lease.Path);
        }
    }
}
