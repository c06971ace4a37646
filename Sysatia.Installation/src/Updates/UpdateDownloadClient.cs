/*
 * Fetches the signed catalogue and the installer it names over HTTPS with strict limits on
 * response shape, size and time. Check reads at most MaximumEnvelopeBytes and passes them to
 * UpdateCatalogueVerifier together with the injected clock's time. Download requires a
 * VerifiedUpdate that is still current, clears older cached installers, and streams the file to a
 * new random name while counting and hashing it. Only when the length and SHA-256 match does it
 * wrap the file in an ExecutableLease and return a VerifiedDownload. Any failure disposes the
 * lease and deletes the partial file.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security.Cryptography;

namespace Sysatia.Installation.Updates;

public sealed class UpdateDownloadClient : IDisposable
{
    private static readonly Uri Root = new("https://updates.example/");
    private readonly HttpClient client;
    private readonly TimeProvider clock;
    private readonly TimeSpan responseTimeout;
    private readonly TimeSpan downloadTimeout;

    /// <summary>
    /// Turns off redirects, cookies, default credentials and decompression, so any 3xx reply or
    /// encoded body fails RequireResponse.
    /// </summary>
    public UpdateDownloadClient()
        : this(
            new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseDefaultCredentials = false,
                AutomaticDecompression = DecompressionMethods.None
            },
            TimeProvider.System)
    {
    }

    internal UpdateDownloadClient(
        HttpMessageHandler handler,
        TimeProvider clock,
        TimeSpan? responseTimeout = null,
        TimeSpan? downloadTimeout = null)
    {
        // The HttpClient timeout is disabled because each call enforces its own limits through
        // cancellation tokens.
        client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan, MaxResponseContentBufferSize = 64 * 1_024 };
        this.clock = clock;
        this.responseTimeout = responseTimeout ?? TimeSpan.FromSeconds(30);
        this.downloadTimeout = downloadTimeout ?? TimeSpan.FromMinutes(30);
        // Zero or negative durations would cancel at once or never, so they are rejected.
        if (this.responseTimeout <= TimeSpan.Zero || this.downloadTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(responseTimeout));
        }
    }

    public async Task<VerifiedUpdate> Check(
        UpdateCatalogueVerifier verifier,
        string currentVersion,
        long minimumSequence,
        CancellationToken cancellation = default)
    {
        // A single responseTimeout covers the headers and the whole catalogue body.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(responseTimeout);
        using var request = Request("catalogue-v1.json");
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
            .ConfigureAwait(false);
        RequireResponse(response);
        // A declared length fails early; the read loop below still enforces the cap when the
        // header is missing or wrong.
        if (response.Content.Headers.ContentLength > UpdateCatalogueVerifier.MaximumEnvelopeBytes)
        {
            throw new InvalidDataException("Catalogue trop volumineux.");
        }
        await using var source = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        using var bytes = new MemoryStream();
        var buffer = new byte[4_096];
        int read;
        while ((read = await source.ReadAsync(buffer, deadline.Token).ConfigureAwait(false)) != 0)
        {
            if (bytes.Length + read > UpdateCatalogueVerifier.MaximumEnvelopeBytes)
            {
                throw new InvalidDataException("Catalogue trop volumineux.");
            }
            bytes.Write(buffer, 0, read);
        }
        // Time comes from the injected TimeProvider so tests can pin the validity window.
        return verifier.Verify(bytes.ToArray(), currentVersion, clock.GetUtcNow(), minimumSequence);
    }

    public async Task<VerifiedDownload> Download(
        VerifiedUpdate release,
        string directory,
        IProgress<long>? progress = null,
        CancellationToken cancellation = default)
    {
        // Rechecks expiry against the current time, because a release found earlier may have
        // expired since.
        if (!release.IsNewer || !release.SupportsCurrentVersion || release.ExpiresUtc <= clock.GetUtcNow())
        {
            throw new InvalidDataException("Cette mise à jour n'est plus disponible pour votre version. Relancez la recherche.");
        }
        Directory.CreateDirectory(directory);
        // Removes installers left by earlier runs before this download adds a new one.
        UpdateDownloadCache.CleanUnused(directory);
        using var cache = ExecutableLease.ProtectDirectory(directory);
        // The random GUID name cannot collide with an existing file, and a later CleanUnused
        // recognises it.
        var file = Path.Combine(Path.GetFullPath(directory), UpdateDownloadCache.Prefix + Guid.NewGuid().ToString("N") + ".exe");
        var created = false;
        ExecutableLease? lease = null;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // deadline caps the whole download. idle, linked to it, is re-armed before each read,
            // so a stall longer than responseTimeout cancels even while the total time remains.
            deadline.CancelAfter(downloadTimeout);
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
            idle.CancelAfter(responseTimeout);
            using var request = Request(release.FileName);
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token)
                .ConfigureAwait(false))
            {
                RequireResponse(response);
                // A mismatched declared length is rejected before any file is created.
                if (response.Content.Headers.ContentLength is { } length && length != release.Length)
                {
                    throw new InvalidDataException("La taille annoncée du téléchargement ne correspond pas à la version signée.");
                }
                await using var source = await response.Content.ReadAsStreamAsync(idle.Token).ConfigureAwait(false);
                await using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 128 * 1_024, FileOptions.Asynchronous);
                // Set only after CreateNew succeeds, so the catch block deletes only a file that
                // this call made.
                created = true;
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[128 * 1_024];
                long total = 0;
                while (true)
                {
                    idle.CancelAfter(responseTimeout);
                    var read = await source.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
                    if (read == 0) break;
                    total += read;
                    // Stops as soon as the stream passes the signed length, instead of writing an
                    // oversized file.
                    if (total > release.Length) throw new InvalidDataException("Le téléchargement dépasse la taille signée.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), idle.Token).ConfigureAwait(false);
                    progress?.Report(total);
                }
                // FixedTimeEquals returns false for unequal lengths. The manifest hash was already
                // validated as 64 hex digits, so the decoded value is 32 bytes.
                if (total != release.Length || !CryptographicOperations.FixedTimeEquals(
                        hash.GetHashAndReset(), Convert.FromHexString(release.Sha256)))
                {
                    throw new InvalidDataException("Le téléchargement est incomplet ou différent de la version signée.");
                }
                await output.FlushAsync(idle.Token).ConfigureAwait(false);
            }
            // Runs after the using block has closed the file and before the lease is taken.
            cancellation.ThrowIfCancellationRequested();
            lease = new ExecutableLease(file);
            await VerifiedDownload.VerifyBytes(lease, release, cancellation).ConfigureAwait(false);
            var downloaded = new VerifiedDownload(lease, release);
            // Ownership of the lease moves to the VerifiedDownload; setting the local to null
            // keeps the catch block from disposing it.
            lease = null;
            return downloaded;
        }
        catch
        {
            lease?.Dispose();
            if (created) File.Delete(file);
            throw;
        }
    }

    private static HttpRequestMessage Request(string file)
    {
        // A relative name resolves under Root; no-cache and no-store ask intermediaries not to
        // serve or keep a stored copy.
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Root, file))
        {
            Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true } }
        };
        // Asks for an unencoded body; RequireResponse rejects any Content-Encoding that still
        // arrives.
        request.Headers.AcceptEncoding.ParseAdd("identity");
        request.Headers.UserAgent.ParseAdd("Sysatia-Updates/1.0");
        return request;
    }

    private static void RequireResponse(HttpResponseMessage response)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new UpdateAccessDeniedException();
        }
        // Only 200 with no content encoding is accepted; redirects and other statuses raise a
        // retryable IOException.
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count != 0)
        {
            throw new IOException("Le serveur de mise à jour a renvoyé une réponse inattendue. Réessayez plus tard.");
        }
    }

    /// <summary>
    /// Disposing the HttpClient also disposes the handler it was constructed with.
    /// </summary>
    public void Dispose() => client.Dispose();
}
