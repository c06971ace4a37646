using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Sysatia.Installation;

/// <summary>
/// Holds a file open for reading while it is verified and used. Other processes may read or run
/// it, but Windows refuses to write, rename, delete or replace it until the lease is disposed, so
/// the bytes checked are the bytes used.
/// </summary>
public sealed class ExecutableLease : IDisposable
{
    public ExecutableLease(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        // FileShare.Read without Write or Delete: readers and the loader are allowed, writers and
        // renames are not.
        Stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    public FileStream Stream { get; }

    public string Path { get; }

    /// <summary>
    /// Keeps a directory from being renamed, deleted or swapped for a junction while the files in
    /// it are created, checked and removed. A directory that is itself a reparse point is
    /// refused.
    /// </summary>
    public static DirectoryProtection ProtectDirectory(string directory) =>
        new(System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(directory)));

    public void Dispose() => Stream.Dispose();

    public sealed class DirectoryProtection : IDisposable
    {
        private readonly SafeFileHandle? handle;

        internal DirectoryProtection(string directory)
        {
            if (!OperatingSystem.IsWindows())
            {
                // Elsewhere a directory cannot be held open against renaming; it is only checked
                // to be a real directory.
                var info = new DirectoryInfo(directory);
                if (!info.Exists) throw new DirectoryNotFoundException("Le dossier à protéger est absent : " + directory);
                if (info.LinkTarget is not null) throw new IOException("Le dossier à protéger est un lien : " + directory);
                return;
            }
            // Listing access takes part in sharing, which attribute access alone would not.
            const uint listAndReadAttributes = 0x1 | 0x80;
            // Read and write sharing keep the files inside usable; without delete sharing the
            // directory itself can be neither renamed nor removed.
            const uint shareReadWrite = 0x1 | 0x2;
            const uint openExisting = 3;
            const uint backupSemantics = 0x02000000, openReparsePoint = 0x00200000;
            handle = CreateFileW(directory, listAndReadAttributes, shareReadWrite, nint.Zero, openExisting,
                backupSemantics | openReparsePoint, nint.Zero);
            if (handle.IsInvalid)
            {
                var error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new IOException("Le dossier ne peut pas être protégé : " + directory, new Win32Exception(error));
            }
            // The handle was opened on the link itself, so a junction is seen here rather than
            // followed.
            if (!GetFileInformationByHandle(handle, out var information) ||
                (information.Attributes & (uint)FileAttributes.Directory) == 0 ||
                (information.Attributes & (uint)FileAttributes.ReparsePoint) != 0)
            {
                handle.Dispose();
                throw new IOException("Le dossier est redirigé ou n'est pas un dossier ; il est conservé : " + directory);
            }
        }

        public void Dispose() => handle?.Dispose();

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct FileInformation
        {
            public uint Attributes;
            public long Created, Accessed, Written;
            public uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security,
            uint disposition, uint flags, nint template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);
    }
}
