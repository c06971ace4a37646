/*
 * Holds a downloaded update file through an ExecutableLease and lets callers confirm that its
 * bytes still match the release length and SHA-256 before use. Dispose releases the lease and then
 * tries to delete the file.
 */
using System.Security.Cryptography;
using System.IO;

namespace Sysatia.Installation.Updates;

public sealed class VerifiedDownload : IDisposable {
    private ExecutableLease lease;
    public VerifiedUpdate Release { get; }
    public string Path => lease?.Path ?? throw new ObjectDisposedException(nameof(VerifiedDownload));
    internal VerifiedDownload(ExecutableLease lease, VerifiedUpdate release) {
        this.lease = lease; Release = release;
    }
    public Task Reverify(CancellationToken cancellation = default)
        => VerifyBytes(lease ?? throw new ObjectDisposedException(nameof(VerifiedDownload)), Release, cancellation);
    internal static async Task VerifyBytes(ExecutableLease lease, VerifiedUpdate release, CancellationToken cancellation) {
        // The stream is rewound before hashing and again afterwards, so the next reader starts at
        // the beginning.
        lease.Stream.Position = 0;
        var actual = await SHA256.HashDataAsync(lease.Stream, cancellation).ConfigureAwait(false);
        // The digest is compared in fixed time against the release's hex SHA-256.
        if (lease.Stream.Length != release.Length || !CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(release.Sha256)))
            throw new InvalidDataException("Les fichiers de la mise à jour ont changé. Téléchargez-la à nouveau.");
        lease.Stream.Position = 0;
    }
    public void Dispose() {
        if (lease is null) return;
        var file = lease.Path; lease.Dispose(); lease = null!;
        // IO and access errors from the delete are swallowed so Dispose does not throw. A second
        // call returns early because lease is null.
        try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
