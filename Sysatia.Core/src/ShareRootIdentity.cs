/*
 * Identifies the share's root folder by volume serial and file index, written as 25 characters of
 * uppercase hex: the 8-digit serial, a hyphen, then the high and low index. Capture reads that
 * identity through PathGuard, and IsCurrent compares it with a stored one, turning the expected
 * failures into false. Lease opens a pinned handle on the root only when the identity still
 * matches, then hands the guard and handle to a RootLease that closes them in order.
 */
namespace Sysatia.Core;

using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;

public static class ShareRootIdentity
{
    internal static RootLease Lease(string root, string identity)
    {
        // IsValid accepts null, so null is refused separately; a malformed identity gets the same
        // access-denied error as a mismatch.
        if (identity is null || !IsValid(identity))
        {
            throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
        }
        var guard = new PathGuard(root, "\\");
        SafeFileHandle? handle = null;
        try
        {
            handle = guard.Open(PathGuard.DirectoryPinAccess, FileShare.ReadWrite, out _, 3, 0, false, true);
            PathGuard.CheckLeaf(handle);
            var info = NativeFiles.Information(handle);
            // Bit 16 is the directory attribute. Example: serial 0x1A2B3C4D with index high 0 and
            // low 0x10 gives "1A2B3C4D-0000000000000010".
            if ((info.Attributes & 16u) == 0 ||
                $"{info.VolumeSerial:X8}-{info.IndexHigh:X8}{info.IndexLow:X8}" != identity)
            {
                throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
            }
            return new RootLease(guard, handle);
        }
        catch
        {
            // On any failure both resources are released here; on success the RootLease owns them.
            handle?.Dispose();
            guard.Dispose();
            throw;
        }
    }

    public static string Capture(string root)
    {
        using var guard = new PathGuard(root, "\\");
        using SafeFileHandle handle = guard.Open((uint)FileAccessRights.ReadAttributes, FileShare.ReadWrite | FileShare.Delete, 3, 0, false);
        PathGuard.CheckLeaf(handle);
        var info = NativeFiles.Information(handle);
        if ((info.Attributes & 16u) == 0)
        {
            throw new InvalidDataException("Le dossier partagé n'est plus un dossier.");
        }
        return $"{info.VolumeSerial:X8}-{info.IndexHigh:X8}{info.IndexLow:X8}";
    }

    public static bool IsCurrent(string root, string? identity)
    {
        if (identity is null)
        {
            return false;
        }
        // Exceptions other than the listed types still propagate.
        try { return string.Equals(Capture(root), identity, StringComparison.Ordinal); }
        catch (Exception exception) when (exception is IOException || exception is InvalidDataException ||
            exception is UnauthorizedAccessException || exception is Win32Exception || exception is ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Requires 25 characters: 24 uppercase hex digits with a hyphen at index 8. Lowercase hex is
    /// rejected.
    /// </summary>
    public static bool IsValid(string? identity) => identity is null || (identity.Length == 25 && identity[8] == '-' &&
        Enumerable.Range(0, identity.Length).All(index => index == 8 || char.IsAsciiDigit(identity[index]) || identity[index] is >= 'A' and <= 'F'));

    internal sealed class RootLease(PathGuard guard, SafeFileHandle handle) : System.IDisposable
    {
        private readonly PathGuard guard = guard;
        private readonly SafeFileHandle handle = handle;
        internal SafeFileHandle Handle => handle;
        // External handles must close before guard-created ancestor handles.
        public void Dispose()
        {
            // The finally block disposes the guard even if closing the handle throws.
            try { handle.Dispose(); }
            finally { guard.Dispose(); }
        }
    }
}
