/*
 * Tests that maintenance signatures are accepted only from the pinned certificate, named by the
 * uppercase hex SHA-256 of its raw bytes. A PKCS#7 signed-data blob made with a fresh self-signed
 * RSA certificate passes RequireSigner. RequireInstaller refuses an unsigned copy of the test
 * assembly, and also refuses a copy carrying that signature under a different pin.
 * WithCertificateTable puts a signature into a PE file by appending a certificate entry and
 * pointing the header's certificate directory at it.
 */
using System.Buffers.Binary;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

public sealed class SignatureTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("sysatia-signature-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void OnlyThePinnedCertificateSignsAnInstaller()
    {
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=Frérèche", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var signed = new SignedCms(new ContentInfo("contenu signé"u8.ToArray()));
        signed.ComputeSignature(new CmsSigner(certificate));
        var signature = signed.Encode();
        var pinned = Convert.ToHexString(SHA256.HashData(certificate.RawData));
        MaintenanceSignature.RequireSigner(signature, pinned);

        var program = File.ReadAllBytes(typeof(SignatureTests).Assembly.Location);
        var unsigned = Path.Combine(root, "unsigned.exe");
        File.WriteAllBytes(unsigned, program);
        using (var lease = new ExecutableLease(unsigned))
            Assert.Throws<IOException>(() => MaintenanceSignature.RequireInstaller(lease, pinned));

        var other = Path.Combine(root, "Installer.exe");
        File.WriteAllBytes(other, WithCertificateTable(program, signature));
        using (var lease = new ExecutableLease(other))
            Assert.Throws<IOException>(() => MaintenanceSignature.RequireInstaller(lease, new string('0', 64)));
    }

    /// <summary>The program with a WIN_CERTIFICATE (revision 2, PKCS signed data) appended and named in its header.</summary>
    private static byte[] WithCertificateTable(byte[] program, byte[] signature)
    {
        int directory;
        using (var reader = new PEReader(new MemoryStream(program)))
            directory = reader.PEHeaders.PEHeaderStartOffset + (reader.PEHeaders.PEHeader!.Magic == PEMagic.PE32Plus ? 144 : 128);
        // The certificate entry must start on an 8-byte boundary, so a 1,001-byte program puts it
        // at offset 1,008.
        var offset = (program.Length + 7) / 8 * 8;
        var result = new byte[offset + 8 + signature.Length];
        program.CopyTo(result, 0);
        // WIN_CERTIFICATE header: the length covers the 8-byte header plus the signature, then
        // revision 0x0200 and type 0x0002 for PKCS signed data.
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(offset), (uint)(8 + signature.Length));
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(offset + 4), 0x0200);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(offset + 6), 0x0002);
        signature.CopyTo(result, offset + 8);
        // The certificate directory holds a file offset, not an address in memory, and the size of
        // the whole entry.
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(directory), (uint)offset);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(directory + 4), (uint)(8 + signature.Length));
        return result;
    }
}
