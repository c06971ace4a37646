using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Sysatia.Core;

namespace Sysatia.Tests;

/// <summary>A temporary folder, self-signed identities and configuration stores for the Core tests.</summary>
public sealed class CoreFixture : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("sysatia-core-").FullName;

    public void Dispose() => Directory.Delete(Root, true);

    public static X509Certificate2 Certificate(string name)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // A PKCS#12 round trip gives a key that TLS can use on every platform.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }

    public static string Fingerprint(X509Certificate2 certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.RawData));

    public static KnownComputer Known(string name, X509Certificate2 certificate, int port = 1) =>
        new(name, "127.0.0.1", port, Fingerprint(certificate), Convert.ToBase64String(certificate.RawData));

    /// <summary>A store whose first configuration is saved through the store itself.</summary>
    public ConfigurationStore Store(string name, X509Certificate2 identity, params KnownComputer[] computers)
    {
        var store = new ConfigurationStore(Path.Combine(Root, name, "settings.json"));
        store.Save(new HostConfiguration
        {
            Name = name,
            CertificateThumbprint = identity.Thumbprint,
            Computers = computers,
            Shares = []
        }, 0);
        return store;
    }

    /// <summary>
    /// A FileServer on loopback whose owner, "Hôte", shares each folder with the guest for reading,
    /// and the owner's store.
    /// </summary>
    public (FileServer Server, ConfigurationStore Store) Serve(X509Certificate2 owner, X509Certificate2 guest, params (Guid Id, string Root)[] shares)
    {
        var store = Store("Hôte", owner, Known("Invité", guest));
        var current = store.Read();
        store.Save(current with
        {
            Shares = shares.Select(share => new LocalShare(share.Id, Path.GetFileName(share.Root), share.Root,
                new() { [Fingerprint(guest)] = ShareRight.Read })).ToArray()
        }, current.Revision);
        var server = new FileServer(store, owner);
        server.Start(IPAddress.Loopback, 0);
        return (server, store);
    }
}
