using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace Sysatia.Installation;

/// <summary>
/// The product certificate in LocalMachine\TrustedPeople, which lets Windows accept the release's
/// identity package. It is the certificate that signed this helper, as the installer and the
/// maintenance package are signed (MaintenanceSignature).
/// </summary>
internal static class ProductCertificate
{
    internal static X509Certificate2 Own()
    {
        using FileStream self = new(Environment.ProcessPath!, FileMode.Open, FileAccess.Read, FileShare.Read);
        SignedCms signed = new();
        try
        {
            signed.Decode(MaintenanceSignature.PortableExecutableSignature(self));
            signed.CheckSignature(verifySignatureOnly: true);
        }
        catch (CryptographicException error) { throw new IOException("La signature de l'auxiliaire Frérèche est invalide.", error); }
        return signed.SignerInfos.Count == 1 && signed.SignerInfos[0].Certificate is { } certificate
            ? certificate
            : throw new IOException("La signature de l'auxiliaire Frérèche est incomplète.");
    }

    internal static void Trust()
    {
        using X509Certificate2 certificate = Own();
        using X509Store store = new(StoreName.TrustedPeople, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        if (Find(store, Digest(certificate)).Length == 0)
        {
            using X509Certificate2 published = X509CertificateLoader.LoadCertificate(certificate.RawData);
            store.Add(published);
        }
    }

    /// <summary>
    /// The certificate stays while another installation may need it: another account's or
    /// version's network preparation, or any claim on the Program Files copies. An inventory that
    /// cannot be read keeps it too. A request run again after an attempt whose end is unknown asks
    /// for confirmation instead of retrying.
    /// </summary>
    internal static MachineReceipt Remove(string request, bool consent)
    {
        using X509Certificate2 certificate = Own();
        string digest = Digest(certificate);
        if (!consent) return Receipt(CertificateRemovalStatus.Skipped);
        using X509Store store = new(StoreName.TrustedPeople, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        CertificateRemovalStatus status;
        if (Find(store, digest).Length == 0) status = CertificateRemovalStatus.Absent;
        else if (MachineRequests.Read(request, MachineOperation.RemoveCertificate) == MachineRequests.Attempted)
            status = CertificateRemovalStatus.ConfirmationRequired;
        else if (OtherInstallations() is not { } others) status = CertificateRemovalStatus.PreservedInventoryUnknown;
        else if (others) status = CertificateRemovalStatus.PreservedOtherInstallation;
        else
        {
            MachineRequests.Write(request, MachineOperation.RemoveCertificate, MachineRequests.Attempted);
            foreach (X509Certificate2 found in Find(store, digest)) store.Remove(found);
            status = Find(store, digest).Length == 0 ? CertificateRemovalStatus.Removed : CertificateRemovalStatus.Failed;
        }
        MachineRequests.Write(request, MachineOperation.RemoveCertificate, status.ToString());
        return Receipt(status);

        MachineReceipt Receipt(CertificateRemovalStatus result) => new(0, result.ToString(), Certificate: digest);
    }

    /// <summary>
    /// This account's preparation of this version is gone by now: the removal withdraws it first.
    /// Null when Windows does not let the inventory be read.
    /// </summary>
    private static bool? OtherInstallations()
    {
        try
        {
            using (RegistryKey? users = MachineRegistry.Open(MachineRegistry.Users))
                foreach (string account in users?.GetSubKeyNames() ?? [])
                {
                    using RegistryKey? versions = users!.OpenSubKey(account);
                    if (versions is null || versions.SubKeyCount != 0) return true;
                }
            using RegistryKey? payloads = MachineRegistry.Open(MachinePayload.Key);
            return payloads is not null && payloads.ValueCount != 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException) { return null; }
    }

    private static X509Certificate2[] Find(X509Store store, string digest) =>
        store.Certificates.Where(candidate => Digest(candidate) == digest).ToArray();

    private static string Digest(X509Certificate2 certificate) => Convert.ToHexString(SHA256.HashData(certificate.RawData));
}
