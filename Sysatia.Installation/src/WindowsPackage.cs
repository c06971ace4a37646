using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Sysatia.Installation;

/// <summary>
/// Reads which Frérèche package identity Windows has registered for the current account, in
/// either distribution channel.
/// </summary>
public static class WindowsPackage
{
    /// <summary>
    /// Null when neither family is registered; two registrations at once are ambiguous and
    /// refused rather than guessed between.
    /// </summary>
    public static Task<PackageRegistration?> Inspect() => Task.Run(() =>
    {
        var found = new[] { ReleaseIdentity.ProductFamily, ReleaseIdentity.LaboratoryFamily }
            .SelectMany(FullNames)
            .Select(fullName => new PackageRegistration(fullName, fullName.Split('_')[1]))
            .ToArray();
        return found.Length switch
        {
            0 => null,
            1 => found[0],
            _ => throw new IOException("Plusieurs identités Frérèche sont inscrites pour ce compte Windows. Elles sont conservées."),
        };
    });

    private static string[] FullNames(string family)
    {
        uint count = 0, length = 0;
        // 122 is ERROR_INSUFFICIENT_BUFFER, the answer when packages exist and sizes are asked for.
        var status = GetPackagesByPackageFamily(family, ref count, null, ref length, nint.Zero);
        if (status == 0 && count == 0) return [];
        if (status != 122) throw Failure(status);
        var pointers = new nint[count];
        var buffer = new char[length];
        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            status = GetPackagesByPackageFamily(family, ref count, pointers, ref length, handle.AddrOfPinnedObject());
            if (status != 0) throw Failure(status);
            return pointers.Take((int)count).Select(pointer => Marshal.PtrToStringUni(pointer)!).ToArray();
        }
        finally { handle.Free(); }
    }

    private static IOException Failure(int status) =>
        new("Windows ne permet pas de lire l'identité installée de Frérèche.", new Win32Exception(status));

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackagesByPackageFamily(string family, ref uint count, nint[]? fullNames,
        ref uint bufferLength, nint buffer);
}
