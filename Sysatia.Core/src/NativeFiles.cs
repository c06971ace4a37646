using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Sysatia.Core;

/// <summary>
/// The Windows file API as the file server uses it (kernel32 and ntdll): opens relative to a parent
/// handle, file identity, basic information, disposition, rename, byte-range locks, flush, the final
/// path of a handle and directory enumeration. Failures throw Win32Exception with the Windows error
/// code, which the session returns to the client.
/// </summary>
internal static unsafe class NativeFiles
{
    /// <summary>Attributes, volume serial, 64-bit file index and hard-link count of an open object.</summary>
    internal sealed record Info(uint Attributes, uint VolumeSerial, uint IndexHigh, uint IndexLow, uint Links);

    const uint ReadAttributes = (uint)FileAccessRights.ReadAttributes, Synchronize = 0x00100000;
    // The same value is FILE_FLAG_OPEN_REPARSE_POINT for CreateFile and FILE_OPEN_REPARSE_POINT for
    // NtCreateFile: a link is opened itself, never followed, so the callers see its attribute.
    const uint OpenReparsePoint = 0x00200000;
    const int StatusPending = 0x103, StatusNoMoreFiles = unchecked((int)0x80000006), StatusNoSuchFile = unchecked((int)0xC000000F);
    static readonly long LastFileTime = DateTime.MaxValue.ToFileTimeUtc();

    internal static Info Information(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows()) return LinuxNativeFiles.Information(handle);
        Check(GetFileInformationByHandle(handle, out var info));
        return new Info(info.Attributes, info.VolumeSerial, info.IndexHigh, info.IndexLow, info.Links);
    }

    /// <summary>
    /// Opens a full path, a folder as well as a file. Every handle can read attributes, which the
    /// callers check on each one.
    /// </summary>
    internal static SafeFileHandle Open(string path, uint access, FileShare share, uint disposition, uint attributes)
    {
        if (!OperatingSystem.IsWindows()) return LinuxNativeFiles.OpenRelative(null, path, access, share, out _, disposition, attributes, false, false);
        const uint backupSemantics = 0x02000000;
        var handle = CreateFile(path, access | ReadAttributes, (uint)share & 7, 0, disposition, attributes | backupSemantics | OpenReparsePoint, 0);
        if (!handle.IsInvalid) return handle;
        var error = Marshal.GetLastPInvokeError();
        handle.Dispose();
        throw new Win32Exception(error);
    }

    internal static SafeFileHandle OpenRelative(SafeFileHandle parent, string name, uint access, FileShare share,
        uint disposition, uint attributes, bool directory, bool asynchronous) =>
        OpenRelative(parent, name, access, share, out _, disposition, attributes, directory, asynchronous);

    /// <summary>
    /// Opens one name inside the folder held by parent, so no path is parsed again on the way.
    /// Dispositions are CreateFile's (1 create new … 5 truncate existing); created tells whether the
    /// object was made by this open. Without directory the name may be a file or a folder; with it, a
    /// folder is opened or created.
    /// </summary>
    internal static SafeFileHandle OpenRelative(SafeFileHandle parent, string name, uint access, FileShare share,
        out bool created, uint disposition, uint attributes, bool directory, bool asynchronous)
    {
        if (!OperatingSystem.IsWindows()) return LinuxNativeFiles.OpenRelative(parent, name, access, share, out created, disposition, attributes, directory, asynchronous);
        uint ntDisposition = disposition switch { 1 => 2, 2 => 5, 3 => 1, 4 => 3, 5 => 4, _ => throw new Win32Exception(Win32Error.ERROR_INVALID_PARAMETER) };
        // FILE_DIRECTORY_FILE for a folder; FILE_SYNCHRONOUS_IO_NONALERT unless the caller wants overlapped I/O.
        uint options = OpenReparsePoint | (directory ? 1u : 0) | (asynchronous ? 0 : 0x20u);
        var added = false;
        parent.DangerousAddRef(ref added);
        try
        {
            fixed (char* text = name)
            {
                var objectName = new UnicodeString { Length = (ushort)(name.Length * 2), MaximumLength = (ushort)(name.Length * 2), Buffer = text };
                // OBJ_CASE_INSENSITIVE, as Windows names are matched.
                var objectAttributes = new ObjectAttributes { Length = sizeof(ObjectAttributes), RootDirectory = parent.DangerousGetHandle(), ObjectName = &objectName, Attributes = 0x40 };
                IoStatusBlock status;
                ThrowOnFailure(NtCreateFile(out var raw, access | ReadAttributes | Synchronize, &objectAttributes, &status, null,
                    attributes, (uint)share & 7, ntDisposition, options, 0, 0));
                created = status.Information == 2; // FILE_CREATED
                return new SafeFileHandle(raw, true);
            }
        }
        finally { if (added) parent.DangerousRelease(); }
    }

    /// <summary>
    /// One step for each record of the folder, in the order the file system keeps them. "." and "..",
    /// and names gone since they were listed, are null steps. Each other entry is opened to read its
    /// current size, times and attributes; one that cannot be opened is described as the folder lists
    /// it, and unverified is called. Reparse points are not opened and come as listed.
    /// </summary>
    internal static IEnumerable<Entry?> EnumerateSteps(SafeFileHandle directory, Action unverified)
    {
        if (!OperatingSystem.IsWindows()) { foreach (var listed in LinuxNativeFiles.Records(directory)) yield return listed.Name is "." or ".." ? null : Verify(directory, listed, unverified); yield break; }
        var buffer = new byte[64 * 1024];
        for (var restart = true; ; restart = false)
        {
            var filled = QueryDirectory(directory, buffer, restart);
            if (filled == 0) yield break;
            for (var offset = 0; ;)
            {
                var (listed, next) = Record(buffer, offset);
                yield return listed.Name is "." or ".." ? null : Verify(directory, listed, unverified);
                if (next == 0) break;
                offset += next;
            }
        }
    }

    static int QueryDirectory(SafeFileHandle directory, byte[] buffer, bool restart)
    {
        // An overlapped handle may finish later: the event is waited for while the buffer and the
        // status block stay pinned. No completion context is given, so nothing reaches a port.
        using var done = new ManualResetEvent(false);
        IoStatusBlock status;
        int result;
        fixed (byte* data = buffer)
        {
            result = NtQueryDirectoryFile(directory, done.SafeWaitHandle, 0, 0, &status, data, (uint)buffer.Length,
                1 /* FileDirectoryInformation */, false, null, restart);
            if (result == StatusPending)
            {
                done.WaitOne();
                result = (int)status.Status;
            }
        }
        if (result is StatusNoMoreFiles or StatusNoSuchFile) return 0;
        ThrowOnFailure(result);
        return (int)status.Information;
    }

    /// <summary>Reads one FILE_DIRECTORY_INFORMATION record and the offset of the next (0 at the last).</summary>
    static (Entry Listed, int Next) Record(byte[] buffer, int offset)
    {
        var record = buffer.AsSpan(offset);
        var nameBytes = MemoryMarshal.Read<int>(record[60..]);
        var name = new string(MemoryMarshal.Cast<byte, char>(record.Slice(64, nameBytes)));
        var listed = new Entry(name, MemoryMarshal.Read<long>(record[40..]), (FileAttributes)MemoryMarshal.Read<uint>(record[56..]),
            Time(MemoryMarshal.Read<long>(record[8..])), Time(MemoryMarshal.Read<long>(record[16..])), Time(MemoryMarshal.Read<long>(record[24..])));
        return (listed, MemoryMarshal.Read<int>(record));
    }

    static Entry? Verify(SafeFileHandle directory, Entry listed, Action unverified)
    {
        if ((listed.Attributes & FileAttributes.ReparsePoint) != 0) return listed;
        try
        {
            using var handle = OpenRelative(directory, listed.Name, ReadAttributes, FileShare.ReadWrite | FileShare.Delete, 3, 0, false, false);
            return Describe(handle, listed.Name);
        }
        catch (Win32Exception error) when (error.NativeErrorCode is 2 or 3) { return null; }
        catch (Win32Exception) { unverified(); return listed; }
    }

    /// <summary>The entry of an open object under the name the caller gives it.</summary>
    internal static Entry Describe(SafeFileHandle handle, string name)
    {
        if (!OperatingSystem.IsWindows()) return LinuxNativeFiles.Describe(handle, name);
        Check(GetFileInformationByHandle(handle, out var info));
        return new Entry(name, (long)info.SizeHigh << 32 | info.SizeLow, (FileAttributes)info.Attributes,
            Time(info.Creation), Time(info.Access), Time(info.Write));
    }

    /// <summary>A time of 0 (never set) or beyond DateTime is reported as unknown.</summary>
    static DateTime? Time(long fileTime) => fileTime > 0 && fileTime <= LastFileTime ? DateTime.FromFileTimeUtc(fileTime) : null;

    internal static bool FlushFileBuffers(SafeFileHandle handle) => OperatingSystem.IsWindows() ? Flush(handle) : LinuxNativeFiles.FlushFileBuffers(handle);

    [DllImport("kernel32.dll", EntryPoint = "FlushFileBuffers", SetLastError = true)]
    static extern bool Flush(SafeFileHandle handle);

    /// <summary>Throws the last Windows error when a kernel32 call failed.</summary>
    internal static void Check(bool succeeded)
    {
        if (!succeeded) throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    /// <summary>
    /// Sets the attributes and the times the request carries; an absent time or attributes of 0
    /// leave the current value.
    /// </summary>
    internal static void SetBasic(SafeFileHandle handle, Request request)
    {
        if (!OperatingSystem.IsWindows()) { LinuxNativeFiles.SetBasic(handle, request); return; }
        var basic = new BasicInformation
        {
            Creation = request.CreationUtc?.ToFileTimeUtc() ?? 0,
            Access = request.AccessUtc?.ToFileTimeUtc() ?? 0,
            Write = request.WriteUtc?.ToFileTimeUtc() ?? 0,
            Attributes = (uint)request.Attributes,
        };
        Check(SetFileInformationByHandle(handle, 0 /* FileBasicInfo */, &basic, (uint)sizeof(BasicInformation)));
    }

    /// <summary>Marks the object to be deleted when its last handle closes, or clears the mark.</summary>
    internal static void Disposition(SafeFileHandle handle, bool delete)
    {
        if (!OperatingSystem.IsWindows()) { LinuxNativeFiles.Disposition(handle, delete); return; }
        var deleteFile = delete ? (byte)1 : (byte)0;
        Check(SetFileInformationByHandle(handle, 4 /* FileDispositionInfo */, &deleteFile, 1));
    }

    /// <summary>
    /// Takes an exclusive byte-range lock without waiting for it (error 33 when another holds it), or
    /// releases one.
    /// </summary>
    internal static void Lock(SafeFileHandle handle, long offset, long length, bool unlock = false)
    {
        if (!OperatingSystem.IsWindows()) { LinuxNativeFiles.Lock(handle, offset, length, unlock); return; }
        // The low bit of the event keeps the completion of an overlapped handle off the thread
        // pool's port; the call is waited for here instead.
        using var done = new ManualResetEvent(false);
        var overlapped = new NativeOverlapped
        {
            OffsetLow = (int)offset,
            OffsetHigh = (int)(offset >> 32),
            EventHandle = done.SafeWaitHandle.DangerousGetHandle() | 1,
        };
        uint low = (uint)length, high = (uint)((ulong)length >> 32);
        var succeeded = unlock
            ? UnlockFileEx(handle, 0, low, high, &overlapped)
            : LockFileEx(handle, 3 /* LOCKFILE_FAIL_IMMEDIATELY | LOCKFILE_EXCLUSIVE_LOCK */, 0, low, high, &overlapped);
        if (!succeeded && Marshal.GetLastPInvokeError() == 997 /* ERROR_IO_PENDING */)
            succeeded = GetOverlappedResult(handle, &overlapped, out _, true);
        Check(succeeded);
    }

    /// <summary>The identity of the object called name inside parent, or null when there is none.</summary>
    internal static FileObjectId? ObjectIdAt(SafeFileHandle parent, string name)
    {
        try
        {
            using var handle = OpenRelative(parent, name, ReadAttributes, FileShare.ReadWrite | FileShare.Delete, 3, 0, false, false);
            return FileObjectId.From(handle);
        }
        catch (Win32Exception error) when (error.NativeErrorCode is 2 or 3) { return null; }
    }

    /// <summary>
    /// Moves the object of handle to name inside the folder held by parent; an existing target is
    /// replaced only when replace is set (else error 183).
    /// </summary>
    internal static void Rename(SafeFileHandle handle, SafeFileHandle parent, string name, bool replace)
    {
        if (!OperatingSystem.IsWindows()) { LinuxNativeFiles.Rename(handle, parent, name, replace); return; }
        var nameOffset = (int)Marshal.OffsetOf<RenameInformation>(nameof(RenameInformation.FileNameLength)) + sizeof(uint);
        var buffer = new byte[Math.Max(nameOffset + (name.Length + 1) * sizeof(char), sizeof(RenameInformation))];
        var added = false;
        parent.DangerousAddRef(ref added);
        try
        {
            fixed (byte* data = buffer)
            {
                var rename = (RenameInformation*)data;
                rename->Flags = replace ? 1u : 0;
                rename->RootDirectory = parent.DangerousGetHandle();
                rename->FileNameLength = (uint)(name.Length * sizeof(char));
                name.AsSpan().CopyTo(new Span<char>(data + nameOffset, name.Length));
                Check(SetFileInformationByHandle(handle, 3 /* FileRenameInfo */, data, (uint)buffer.Length));
            }
        }
        finally { if (added) parent.DangerousRelease(); }
    }

    /// <summary>The path Windows resolves the open object to, in the form \\?\C:\folder\name.</summary>
    internal static string FinalPath(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows()) return LinuxNativeFiles.FinalPath(handle);
        var buffer = new char[512];
        while (true)
        {
            uint length;
            fixed (char* text = buffer) length = GetFinalPathNameByHandle(handle, text, (uint)buffer.Length, 0);
            if (length == 0) throw new Win32Exception(Marshal.GetLastPInvokeError());
            // A result at least as long as the buffer is the size needed.
            if (length < buffer.Length) return new string(buffer, 0, (int)length);
            buffer = new char[length];
        }
    }

    static void ThrowOnFailure(int status)
    {
        if (status < 0) throw new Win32Exception(RtlNtStatusToDosError(status));
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct ByHandleInformation
    {
        public uint Attributes;
        public long Creation, Access, Write;
        public uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    struct BasicInformation
    {
        public long Creation, Access, Write, Change;
        public uint Attributes;
    }

    struct RenameInformation
    {
        public uint Flags;
        public nint RootDirectory;
        public uint FileNameLength;
    }

    struct UnicodeString
    {
        public ushort Length, MaximumLength;
        public char* Buffer;
    }

    struct ObjectAttributes
    {
        public int Length;
        public nint RootDirectory;
        public UnicodeString* ObjectName;
        public uint Attributes;
        public nint SecurityDescriptor, SecurityQualityOfService;
    }

    struct IoStatusBlock
    {
        public nint Status;
        public nint Information;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetFileInformationByHandle(SafeFileHandle handle, int informationClass, void* information, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool LockFileEx(SafeFileHandle handle, uint flags, uint reserved, uint lengthLow, uint lengthHigh, NativeOverlapped* overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool UnlockFileEx(SafeFileHandle handle, uint reserved, uint lengthLow, uint lengthHigh, NativeOverlapped* overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetOverlappedResult(SafeFileHandle handle, NativeOverlapped* overlapped, out uint transferred, bool wait);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", SetLastError = true)]
    static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, char* path, uint length, uint flags);

    [DllImport("ntdll.dll")]
    static extern int NtCreateFile(out nint handle, uint access, ObjectAttributes* attributes, IoStatusBlock* status,
        long* allocationSize, uint fileAttributes, uint share, uint disposition, uint options, nint eaBuffer, uint eaLength);

    [DllImport("ntdll.dll")]
    static extern int NtQueryDirectoryFile(SafeFileHandle handle, SafeWaitHandle @event, nint apcRoutine, nint apcContext,
        IoStatusBlock* status, void* information, uint length, int informationClass,
        [MarshalAs(UnmanagedType.U1)] bool returnSingleEntry, UnicodeString* fileName, [MarshalAs(UnmanagedType.U1)] bool restartScan);

    [DllImport("ntdll.dll")]
    static extern int RtlNtStatusToDosError(int status);
}
