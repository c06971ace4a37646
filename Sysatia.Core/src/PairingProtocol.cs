/*
 * Supports a pairing handshake over a stream that uses SRP-6 on a 3072-bit group with SHA-256.
 * Send and Receive carry the message records as length-prefixed JSON frames. Hex, Public and Proof
 * validate and decode the hex fields of those records, and EncodePublic and EncodeProof produce
 * the matching forms. Context condenses both handshake messages and two PINs into one digest,
 * which NewServer uses as the identity when building the server's verifier. Malformed input raises
 * AuthenticationException or InvalidDataException.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Sysatia.Core;

internal static class PairingProtocol
{
    internal static readonly Srp6GroupParameters Group = Srp6StandardGroups.rfc5054_3072;
    internal const int FrameLimit = 8 * 1024;
    /// <summary>
    /// Disallow makes deserialization fail on any JSON property that the target record does not
    /// declare.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    internal sealed record Hello(int Version, string Name, int Port, string Nonce);
    internal sealed record Challenge(string Invitation, string Name, int Port, string Nonce, string Salt, string Public);
    internal sealed record ClientProof(string Public, string Proof);
    internal sealed record ServerProof(string Proof);
    internal sealed record Decision(string State);

    /// <summary>
    /// BinaryWriter prefixes each string with its UTF-8 byte length and writes ints as 4
    /// little-endian bytes, so adjacent fields cannot run together. The challenge's Public value is
    /// not part of the digest.
    /// </summary>
    internal static byte[] Context(Hello hello, Challenge challenge, string clientPin, string serverPin)
    {
        using var context = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable, and disposing the writer first flushes it
        // before ToArray is read.
        using (var writer = new BinaryWriter(context, Encoding.UTF8, true))
        {
            writer.Write("Sysatia-Pairing-v1");
            writer.Write("client");
            writer.Write(clientPin);
            writer.Write("server");
            writer.Write(serverPin);
            writer.Write(hello.Version);
            writer.Write(hello.Name);
            writer.Write(hello.Port);
            writer.Write(hello.Nonce);
            writer.Write(challenge.Invitation);
            writer.Write(challenge.Name);
            writer.Write(challenge.Port);
            writer.Write(challenge.Nonce);
            writer.Write(challenge.Salt);
        }
        return SHA256.HashData(context.ToArray());
    }

    /// <summary>
    /// The result has two uppercase hex characters per byte, which is the form Hex accepts.
    /// </summary>
    internal static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

    internal static void ValidatePeer(string name, int port)
    {
        if (!InstallationName.Valid(name) ||
            port is < 1 or > 65535)
        {
            throw new AuthenticationException("Informations d'association invalides.");
        }
    }

    /// <summary>
    /// Only exactly bytes*2 uppercase hex digits pass, so each value has one spelling. For example,
    /// with bytes=2, "0AFF" decodes to two bytes and "0aff" is rejected.
    /// </summary>
    internal static byte[] Hex(string text, int bytes)
    {
        if (text == null ||
            text.Length != bytes * 2 ||
            text.Any(c => !char.IsAsciiHexDigit(c)) ||
            text != text.ToUpperInvariant())
        {
            throw new AuthenticationException("Message d'association invalide.");
        }
        return Convert.FromHexString(text);
    }

    internal static BigInteger Public(string text)
    {
        // The 768-character cap is 384 bytes, the size of the 3072-bit modulus.
        if (text == null || text.Length is < 2 or > 768 || text.Length % 2 != 0)
            throw new AuthenticationException("Valeur d'association invalide.");
        var bytes = Hex(text, text.Length / 2);
        var value = new BigInteger(1, bytes);
        // A leading zero byte is refused so the encoding stays minimal, as ToByteArrayUnsigned
        // produces. The value must lie in 1..N-1.
        if (bytes[0] == 0 || value.SignValue <= 0 || value.CompareTo(Group.N) >= 0)
            throw new AuthenticationException("Valeur d'association invalide.");
        return value;
    }

    internal static BigInteger Proof(string text) => new(1, Hex(text, 32));

    internal static string EncodePublic(BigInteger value) => Convert.ToHexString(value.ToByteArrayUnsigned());

    /// <summary>
    /// Pads to 64 digits, the 32 bytes Proof requires. For example, 0x1F becomes 62 zeros followed
    /// by "1F".
    /// </summary>
    internal static string EncodeProof(BigInteger value) =>
        value.ToString(16).PadLeft(64, '0').ToUpperInvariant();

    internal static async Task Send<T>(Stream stream, T message, CancellationToken cancellation)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        if (payload.Length > FrameLimit)
            throw new InvalidDataException();
        // Each frame is a 4-byte little-endian length followed by the JSON payload of at most 8192
        // bytes.
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, cancellation);
        await stream.WriteAsync(payload, cancellation);
        await stream.FlushAsync(cancellation);
    }

    internal static async Task<T> Receive<T>(Stream stream, CancellationToken cancellation)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellation);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // "{}" is the shortest JSON object at 2 bytes. A header with the high bit set reads as
        // negative and is rejected here too.
        if (length < 2 || length > FrameLimit)
            throw new InvalidDataException();
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellation);
        // A payload of literal null deserializes to null and is turned into InvalidDataException.
        return JsonSerializer.Deserialize<T>(payload, Json) ?? throw new InvalidDataException();
    }

    internal static Srp6Client NewClient()
    {
        var client = new Srp6Client();
        client.Init(Group, new Sha256Digest(), new SecureRandom());
        return client;
    }

    /// <summary>
    /// The client must derive from the same salt, context and code, or the proofs will not match.
    /// </summary>
    internal static Srp6Server NewServer(byte[] salt, byte[] context, byte[] code)
    {
        var generator = new Srp6VerifierGenerator();
        generator.Init(Group, new Sha256Digest());
        var verifier = generator.GenerateVerifier(salt, context, code);
        var server = new Srp6Server();
        server.Init(Group, verifier, new Sha256Digest(), new SecureRandom());
        return server;
    }
}
