/*
 * Tests signed update catalogues from signing through download. An envelope holds a base64 payload
 * and an ECDSA P-256 signature over the signing context followed by that payload.
 * UpdateCatalogueVerifier checks the key, the content, the validity window and version support.
 * UpdatePreferenceStore keeps the highest sequence it has seen, and UpdateDownloadClient fetches
 * the catalogue and package from a loopback HTTP server and checks the package. Each test instance
 * owns a fresh key and temporary folder, both released in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sysatia.Installation.Updates;

namespace Sysatia.Tests.Installation;

public sealed class UpdateVerificationTests : IDisposable
{
    /// <summary>
    /// A fixed clock keeps the issue and expiry windows deterministic; it is passed to Verify and,
    /// through At, to the download client.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Random bytes on every run; the catalogue carries their length and SHA-256, so any other
    /// bytes of the same length fail the check.
    /// </summary>
    private static readonly byte[] Package = RandomNumberGenerator.GetBytes(4096);
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string root = Directory.CreateTempSubdirectory("sysatia-updates-").FullName;

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// The verifier is given only the public half of this instance's key, as SubjectPublicKeyInfo
    /// bytes.
    /// </summary>
    private UpdateCatalogueVerifier Verifier() => new(key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// By default the catalogue is issued one day before Now and expires six days after it, a
    /// seven-day window that the verifier accepts.
    /// </summary>
    private static (byte[] Envelope, byte[] Payload) Catalogue(ECDsa signer, long sequence, string notes = "Corrections.",
        DateTimeOffset? issued = null, DateTimeOffset? expires = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 1, channel = "private", sequence, issuedUtc = issued ?? Now.AddDays(-1), expiresUtc = expires ?? Now.AddDays(6),
            version = "1.2.0.0", supportedFrom = new[] { "1.1.0.0" }, fileName = "Sysatia-1.2.0.0.exe",
            length = (long)Package.Length, sha256 = Convert.ToHexString(SHA256.HashData(Package)), notes
        });
        // The signature covers the UTF-8 signing context followed by the payload, so the verifier
        // must prefix the same context before checking.
        var signed = Encoding.UTF8.GetBytes(UpdateCatalogueVerifier.SigningContext).Concat(payload).ToArray();
        // The IEEE P1363 format is the fixed-length r followed by s, 64 bytes for P-256, rather
        // than DER.
        var signature = signer.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The raw payload is returned as well, so tests can hash it or alter it.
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
        // The digest is the hex SHA-256 of the payload bytes, not of the envelope.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(payload)), update.CatalogueDigest);
        Assert.True(update.IsNewer);
        Assert.True(update.SupportsCurrentVersion);
        var older = Verifier().Verify(envelope, "1.0.0.0", Now, 1);
        Assert.True(older.IsNewer);
        Assert.False(older.SupportsCurrentVersion);
    }

    [Fact]
    public void CatalogueChangedOrSignedWithAnotherKeyIsRefused()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (envelope, _) = Catalogue(other, 7);
        Assert.Throws<InvalidDataException>(() => Verifier().Verify(envelope, "1.1.0.0", Now, 1));

        // The last character of the notes, which every other check would still accept.
        (envelope, var payload) = Catalogue(key, 7);
        var signature = JsonDocument.Parse(envelope).RootElement.GetProperty("signature").GetString();
        // The payload ends in `."}` so index ^3 is the full stop; flipping its low bit makes it
        // '/', and the JSON stays valid.
        payload[^3] ^= 1;
        // The original signature is kept, so only the signature check can notice the change.
        var changed = JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(payload), signature });
        Assert.Throws<InvalidDataException>(() => Verifier().Verify(changed, "1.1.0.0", Now, 1));
    }

    [Fact]
    public void CatalogueOutsideItsWindowIsRefused()
    {
        // Expired one minute before Now.
        var expired = Catalogue(key, 7, issued: Now.AddDays(-10), expires: Now.AddMinutes(-1)).Envelope;
        // Still current, but its 32-day span from issue is refused, while the default seven-day
        // span is accepted.
        var overLong = Catalogue(key, 7, issued: Now.AddDays(-1), expires: Now.AddDays(31)).Envelope;

        Assert.Throws<InvalidDataException>(() => Verifier().Verify(expired, "1.1.0.0", Now, 1));
        Assert.Throws<InvalidDataException>(() => Verifier().Verify(overLong, "1.1.0.0", Now, 1));
    }

    [Fact]
    public void PreferenceStoreRefusesAnOlderOrContradictoryCatalogue()
    {
        var store = new UpdatePreferenceStore(Path.Combine(root, "settings.json"));
        var verifier = Verifier();
        store.Observe(verifier.Verify(Catalogue(key, 7).Envelope, "1.1.0.0", Now, 1));

        // A lower sequence than the one recorded is refused.
        Assert.Throws<InvalidDataException>(() => store.Observe(verifier.Verify(Catalogue(key, 6).Envelope, "1.1.0.0", Now, 1)));
        // The same sequence with different content is refused, because it contradicts what was
        // recorded.
        Assert.Throws<InvalidDataException>(() => store.Observe(verifier.Verify(Catalogue(key, 7, "Autres notes.").Envelope, "1.1.0.0", Now, 1)));
        // The refused observations left the recorded sequence unchanged.
        Assert.Equal(7, store.Read().HighestSequence);
        store.Observe(verifier.Verify(Catalogue(key, 8).Envelope, "1.1.0.0", Now, 1));
        Assert.Equal(8, store.Read().HighestSequence);
    }

    [Fact]
    public async Task ClientChecksAndDownloadsFromTheUpdateServerAndRefusesAChangedPackage()
    {
        // Keys are the request paths the client asks for: the catalogue, and the package under its
        // catalogue fileName.
        var files = new Dictionary<string, byte[]> { ["/catalogue-v1.json"] = Catalogue(key, 7).Envelope, ["/Sysatia-1.2.0.0.exe"] = Package };
        var downloads = Path.Combine(root, "update-downloads");
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // The serving task is not awaited; stopping the listener in finally ends its accept
            // loop.
            _ = Serve(listener, files);
            // Loopback redirects requests to this server, and At fixes the clock at Now so that
            // the catalogue window is valid.
            using var client = new UpdateDownloadClient(new Loopback(((IPEndPoint)listener.LocalEndpoint).Port), new At(Now));

            var update = await client.Check(Verifier(), "1.1.0.0", 1);
            using (var download = await client.Download(update, downloads))
                Assert.Equal(Package, await File.ReadAllBytesAsync(download.Path));

            // Same length, different bytes, so only the hash check can refuse it.
            files["/Sysatia-1.2.0.0.exe"] = RandomNumberGenerator.GetBytes(Package.Length);
            await Assert.ThrowsAsync<InvalidDataException>(() => client.Download(update, downloads));
            // Disposing the first download and refusing the second both leave no file in the
            // folder.
            Assert.Empty(Directory.GetFiles(downloads));
        }
        finally { listener.Stop(); }
    }

    /// <summary>The update server on loopback: one HTTP/1.1 GET a connection, answered from <paramref name="files"/>.</summary>
    private static async Task Serve(TcpListener listener, Dictionary<string, byte[]> files)
    {
        while (true)
        {
            using var connection = await listener.AcceptTcpClientAsync();
            using var stream = connection.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            // The request line reads "GET /path HTTP/1.1", so its second token is the path.
            var path = (await reader.ReadLineAsync())!.Split(' ')[1];
            // Skips the headers up to the blank line that ends them.
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            var body = files[path];
            // Content-Length and Connection: close tell the client where the body ends, and each
            // connection serves one request.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(body);
        }
    }

    /// <summary>Sends the client's requests for https://updates.example/ to the loopback server instead.</summary>
    private sealed class Loopback(int port) : DelegatingHandler(new SocketsHttpHandler { UseProxy = false })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the scheme, host and port change; the path and query are kept, so the path
            // still selects the file in Serve.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }

    private sealed class At(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }
}
