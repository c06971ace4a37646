using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Sysatia.Core;

/// <summary>Framing of the file protocol: a 4-byte little-endian length, then UTF-8 JSON.</summary>
internal static class Wire
{
    /// <summary>
    /// A 1 MiB write or read travels base64-encoded, about 1.4 MB, inside its envelope, so a frame
    /// may hold 2 MiB.
    /// </summary>
    internal const int FrameLimit = 2 * 1024 * 1024;
    /// <summary>
    /// Every member is written, defaults included, so a false ListComplete reaches the peer.
    /// Non-ASCII names stay UTF-8 rather than six-byte escapes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        MaxDepth = 8,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    /// <summary>SHA-256 of the DER certificate, 64 uppercase hex digits.</summary>
    internal static string Fingerprint(X509Certificate certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    internal static async Task Send<T>(Stream stream, T message, CancellationToken cancellation)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        if (payload.Length > FrameLimit)
            throw new InvalidDataException("Frame too large");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, cancellation).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellation).ConfigureAwait(false);
        await stream.FlushAsync(cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits without limit for a frame's first byte, so an idle connection stays open; the rest of
    /// the frame must then arrive within frameTimeout, or IOException is thrown.
    /// </summary>
    internal static async Task<T> Receive<T>(Stream stream, CancellationToken cancellation, TimeSpan frameTimeout)
    {
        var header = new byte[4];
        if (await stream.ReadAsync(header.AsMemory(0, 1), cancellation).ConfigureAwait(false) == 0)
            throw new EndOfStreamException();
        using var frame = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        frame.CancelAfter(frameTimeout);
        byte[] payload;
        try
        {
            await stream.ReadExactlyAsync(header.AsMemory(1), frame.Token).ConfigureAwait(false);
            var length = BinaryPrimitives.ReadInt32LittleEndian(header);
            // Two bytes is the shortest JSON object; a set high bit reads as negative and fails
            // here before any allocation.
            if (length < 2 || length > FrameLimit)
                throw new InvalidDataException("Invalid frame length");
            payload = new byte[length];
            await stream.ReadExactlyAsync(payload, frame.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new IOException("Frame timed out");
        }
        // A literal JSON null is refused like any other malformed frame.
        return JsonSerializer.Deserialize<T>(payload, Json) ?? throw new InvalidDataException("Empty frame");
    }
}
