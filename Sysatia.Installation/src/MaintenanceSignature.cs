using System.Buffers.Binary;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace Sysatia.Installation;

/// <summary>
/// Accepts a leased MSI package or installer only when its Authenticode signature is intact and
/// was made with the exact certificate the trusted manifest names, by the SHA-256 of that
/// certificate. The certificate is pinned, so it need not chain to a root Windows trusts.
/// </summary>
internal static class MaintenanceSignature
{
    internal static void Require(ExecutableLease package, string certificateSHA256)
    {
        RequireSigner(MaintenanceMsiPackage.ReadEmbeddedSignature(package.Path), certificateSHA256);
        RequireIntact(package);
    }

    internal static void RequireInstaller(ExecutableLease installer, string certificateSHA256)
    {
        RequireSigner(PortableExecutableSignature(installer.Stream), certificateSHA256);
        RequireIntact(installer);
    }

    /// <summary>
    /// One signer whose signature over the signed content checks, and whose certificate has the
    /// expected SHA-256.
    /// </summary>
    internal static void RequireSigner(byte[] signature, string certificateSHA256)
    {
        var signed = new SignedCms();
        try
        {
            signed.Decode(signature);
            if (signed.SignerInfos.Count != 1 || signed.SignerInfos[0].Certificate is not { } certificate)
                throw new IOException("La signature du fichier de Frérèche est incomplète. Il n'a pas été exécuté.");
            signed.CheckSignature(verifySignatureOnly: true);
            if (!Convert.ToHexString(SHA256.HashData(certificate.RawData)).Equals(certificateSHA256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Ce fichier n'est pas signé par l'éditeur de cette fabrication. Il n'a pas été exécuté.");
        }
        catch (CryptographicException error)
        {
            throw new IOException("La signature du fichier de Frérèche est invalide. Il n'a pas été exécuté.", error);
        }
    }

    /// <summary>
    /// The PKCS #7 signature of a Windows executable, read from its certificate table: a
    /// WIN_CERTIFICATE of revision 2 and type PKCS_SIGNED_DATA.
    /// </summary>
    internal static byte[] PortableExecutableSignature(FileStream stream)
    {
        stream.Position = 0;
        DirectoryEntry table;
        try
        {
            using var reader = new PEReader(stream, PEStreamOptions.LeaveOpen);
            table = reader.PEHeaders.PEHeader?.CertificateTableDirectory ?? default;
        }
        catch (BadImageFormatException error) { throw new IOException("Ce fichier n'est pas un programme Windows.", error); }
        // The certificate table's address is a file offset, not a virtual address.
        if (table.Size is < 9 or > 1024 * 1024 || table.RelativeVirtualAddress <= 0 || (long)table.RelativeVirtualAddress + table.Size > stream.Length)
            throw new IOException("Ce programme n'est pas signé. Il n'a pas été exécuté.");
        var data = new byte[table.Size];
        stream.Position = table.RelativeVirtualAddress;
        stream.ReadExactly(data);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(data);
        if (length < 9 || length > data.Length || BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4)) != 0x0200 ||
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6)) != 0x0002)
            throw new IOException("La signature de ce programme est illisible. Il n'a pas été exécuté.");
        return data[8..(int)length];
    }

    /// <summary>
    /// Windows checks the leased handle's bytes against the signed digest. An untrusted root is
    /// accepted because the signer was pinned above; every other failure is refused.
    /// </summary>
    private static void RequireIntact(ExecutableLease lease)
    {
        const int untrustedRoot = unchecked((int)0x800B0109);
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        var path = Marshal.StringToHGlobalUni(lease.Path);
        var file = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        try
        {
            Marshal.StructureToPtr(new TrustFile
            {
                Size = (uint)Marshal.SizeOf<TrustFile>(), Path = path, Handle = lease.Stream.SafeFileHandle.DangerousGetHandle(),
            }, file, false);
            // No user interface, no revocation lookup and no network retrieval; one file.
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = 2, RevocationChecks = 0, UnionChoice = 1, File = file,
                StateAction = 0, ProviderFlags = 0x1000,
            };
            var result = WinVerifyTrust(-1, ref action, ref data);
            GC.KeepAlive(lease);
            if (result is not (0 or untrustedRoot))
                throw new IOException("Windows refuse la signature de ce fichier de Frérèche. Il n'a pas été exécuté.",
                    Marshal.GetExceptionForHR(result));
        }
        finally
        {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(path);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustFile
    {
        public uint Size;
        public nint Path, Handle, KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public nint PolicyCallbackData, SipClientData;
        public uint UiChoice, RevocationChecks, UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData, UrlReference;
        public uint ProviderFlags, UiContext;
        public nint SignatureSettings;
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);
}
