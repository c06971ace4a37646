using System.ComponentModel;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Sysatia.Core;

/// <summary>
/// Proves that an open handle still lies in the share: its real path must be the share root or
/// below it. The root stays open for the scope's life, so it cannot be renamed or deleted while the
/// operation that relies on the proof runs.
/// </summary>
internal sealed class HandleScope : IDisposable
{
    /// <summary>The object has moved out of the share; the client is refused with access denied.</summary>
    internal sealed class OutsideShareException() : Win32Exception(Win32Error.ERROR_ACCESS_DENIED);

    readonly SafeFileHandle rootHandle;

    /// <summary>The handle's real path, spelled from the share root as the session knows it.</summary>
    internal string FullPath { get; }

    internal HandleScope(string root, SafeFileHandle handle)
    {
        // The root is resolved the same way as the handle, so links, drive mappings or short
        // names in the configured root do not make a path look outside.
        var separator = Path.DirectorySeparatorChar;
        rootHandle = NativeFiles.Open(root.TrimEnd(separator) + separator, PathGuard.DirectoryPinAccess, FileShare.ReadWrite, 3, 0);
        try
        {
            var top = NativeFiles.FinalPath(rootHandle).TrimEnd(separator);
            var real = NativeFiles.FinalPath(handle).TrimEnd(separator);
            if (real == top) FullPath = root;
            else if (real.StartsWith(top + separator, StringComparison.Ordinal)) FullPath = root + real[top.Length..];
            else throw new OutsideShareException();
        }
        catch { rootHandle.Dispose(); throw; }
    }

    public void Dispose() => rootHandle.Dispose();
}
