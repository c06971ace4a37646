using System.Security.Cryptography.X509Certificates;

namespace Sysatia.Core;

/// <summary>This computer's TLS identity, kept in the Windows account's personal certificate store.</summary>
public static class Identity
{
    /// <summary>
    /// The certificate with this thumbprint and its private key; every other copy the store
    /// handed out is disposed.
    /// </summary>
    public static X509Certificate2 Load(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var all = store.Certificates;
        var found = all.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
        var identity = found.FirstOrDefault(certificate => certificate.HasPrivateKey);
        foreach (var certificate in all.Concat(found))
            if (!ReferenceEquals(certificate, identity)) certificate.Dispose();
        return identity ?? throw new IOException(
            "Le certificat de Frérèche pour ce compte Windows est introuvable. Réparez l'installation de Frérèche.");
    }
}
