using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sysatia.Installation.Updates;

namespace Sysatia.Tests.Installation;

public sealed class UpdateVerificationTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string root = Directory.CreateTempSubdirectory("sysatia-updates-").FullName;

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(root, true);
    }

    private UpdateCatalogueVerifier Verifier() => new(key.ExportSubjectPublicKeyInfo());

    private static (byte[] Envelope, byte[] Payload) Catalogue(ECDsa signer, long sequence, string notes = "Corrections.")
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 1, channel = "private", sequence, issuedUtc = Now.AddDays(-1), expiresUtc = Now.AddDays(6),
            version = "1.2.0.0", supportedFrom = new[] { "1.1.0.0" }, fileName = "Sysatia-1.2.0.0.exe",
            length = 4096L, sha256 = new string('A', 64), notes
        });
        var signed = Encoding.UTF8.GetBytes(UpdateCatalogueVerifier.SigningContext).Concat(payload).ToArray();
        var signature = signer.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return (JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature)
        }), payload);
    }

    [Fact]
    public void SignedCatalogueGivesTheReleaseSeenFromTheInstalledVersion()
    {
        var (envelope, payload) = Catalogue(key, 7);

        var update = Verifier().Verify(envelope, "1.1.0.0", Now, 1);

        Assert.Equal("1.2.0.0", update.Version);
        Assert.Equal(7, update.Sequence);
        Assert.Equal("Sysatia-1.2.0.0.exe", update.FileName);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(payload)), update.CatalogueDigest);
        Assert.True(update.IsNewer);
        Assert.True(update.SupportsCurrentVersion);
        var older = Verifier().Verify(envelope, "1.0.0.0", Now, 1);
        Assert.True(older.IsNewer);
        Assert.False(older.SupportsCurrentVersion);
    }

    [Fact]
    public void CatalogueSignedWithAnotherKeyIsRefused()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (envelope, _) = Catalogue(other, 7);

        Assert.Throws<InvalidDataException>(() => Verifier().Verify(envelope, "1.1.0.0", Now, 1));
    }

    [Fact]
    public void PreferenceStoreRefusesAnOlderOrContradictoryCatalogue()
    {
        var store = new UpdatePreferenceStore(Path.Combine(root, "settings.json"));
        var verifier = Verifier();
        store.Observe(verifier.Verify(Catalogue(key, 7).Envelope, "1.1.0.0", Now, 1));

        Assert.Throws<InvalidDataException>(() => store.Observe(verifier.Verify(Catalogue(key, 6).Envelope, "1.1.0.0", Now, 1)));
        Assert.Throws<InvalidDataException>(() => store.Observe(verifier.Verify(Catalogue(key, 7, "Autres notes.").Envelope, "1.1.0.0", Now, 1)));
        Assert.Equal(7, store.Read().HighestSequence);
        store.Observe(verifier.Verify(Catalogue(key, 8).Envelope, "1.1.0.0", Now, 1));
        Assert.Equal(8, store.Read().HighestSequence);
    }
}
