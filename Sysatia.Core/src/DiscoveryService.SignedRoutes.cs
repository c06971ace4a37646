using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Sysatia.Core;

public sealed partial class DiscoveryService
{
    /// <summary>
    /// A signed route counts only for a paired computer whose stored certificate verifies the
    /// signature, when the signed host is the packet's real source, the issue time lies within the
    /// clock skew, and it is newer than the last route accepted from that computer, so a captured
    /// copy cannot be replayed. The computer is then listed at that host under its paired name.
    /// </summary>
    void AcceptSigned(SignedAnnouncement? value, IPAddress source, DateTimeOffset now)
    {
        if (value is not { Protocol: "Sysatia/2", Port: >= 1 and <= 65535, PairingPort: >= 1 and <= 65535,
                Fingerprint: { Length: 64 } pin, Signature: not null } ||
            value.Host != source.ToString() || !pin.All(char.IsAsciiHexDigit) ||
            pin.Equals(ownFingerprint, StringComparison.OrdinalIgnoreCase)) return;
        var current = now.ToUnixTimeMilliseconds();
        var skew = (long)SignedClockSkew.TotalMilliseconds;
        if (value.IssuedAt < current - skew || value.IssuedAt > current + skew) return;
        byte[] signature;
        try { signature = Convert.FromBase64String(value.Signature); }
        catch (FormatException) { return; }
        // The signer serialized exactly these fields in this order.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new SignedFields(value.Protocol, value.Port,
            value.PairingPort, value.Fingerprint, value.Host, value.IssuedAt));
        lock (gate)
        {
            Expire(now);
            // Keys are disposed under this lock, so verification runs under it too.
            if (!known.Contains(pin) || !knownKeys.TryGetValue(pin, out var key) ||
                signedWatermarks.TryGetValue(pin, out var mark) && value.IssuedAt <= mark.Order ||
                !key.Key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return;
            signedWatermarks[pin] = (value.IssuedAt, now);
            var listed = computers.TryGetValue(pin, out var previous);
            if ((!listed || previous!.Host != value.Host) && !MakeRoom(pin, value.Host, !listed)) return;
            if (!listed) admitted[pin] = ++admissionOrder;
            signedRoutes[pin] = new(new(value.Host, value.Port, now), value.IssuedAt, value.PairingPort);
            computers[pin] = new(knownNames[pin], value.Host, value.Port, value.PairingPort, pin, now);
        }
    }
}
