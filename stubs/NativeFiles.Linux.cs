// The stand-in for the Windows file API on Linux: NativeFiles hands its members here where the
// system is not Windows, so that FileSession serves real files on these machines. It is built on
// libc through Tmds.LibC (getdents64 and renameat2, which that package does not bind, come from
// libc directly). It keeps the meanings the callers read on Windows: Win32 access masks and
// dispositions, attribute bits (directory 0x10, a symbolic link is a reparse point 0x400), one
// link for a folder and Win32 error codes in the exceptions. Share modes are not enforced.
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Tmds.Linux;
using static Tmds.Linux.LibC;

namespace Sysatia.Core;

internal static unsafe class LinuxNativeFiles
{
    // GENERIC_READ, GENERIC_ALL, FILE_READ_DATA; GENERIC_WRITE, GENERIC_ALL, FILE_WRITE_DATA, FILE_APPEND_DATA.
    const uint ReadData = 0x90000001, WriteData = 0x50000006;
    // RENAME_NOREPLACE and the d_type values are the same on every CPU.
    const uint RenameNoReplace = 1;
    const byte DirectoryType = 4, LinkType = 10;

    internal static NativeFiles.Info Information(SafeFileHandle handle)
    {
        var status = Status(handle);
        return new NativeFiles.Info(Attributes(status), status.stx_dev_major << 20 | status.stx_dev_minor,
            (uint)(status.stx_ino >> 32), (uint)status.stx_ino, IsDirectory(status) ? 1 : status.stx_nlink);
    }

    /// <summary>
    /// Opens name inside parent (a full path without parent), the link itself and never its target.
    /// A handle without data access is opened for reading, or as a bare path where reading is refused
    /// or not possible (a link, a socket); a folder asked for writing is opened for reading.
    /// </summary>
    internal static SafeFileHandle OpenRelative(SafeFileHandle? parent, string name, uint access, FileShare share,
        out bool created, uint disposition, uint attributes, bool directory, bool asynchronous)
    {
        if (disposition is < 1 or > 5) throw new Win32Exception(Win32Error.ERROR_INVALID_PARAMETER);
        var at = parent is null ? AT_FDCWD : Fd(parent);
        var create = disposition is 1 or 2 or 4;
        var flags = O_NOFOLLOW | O_NONBLOCK | O_CLOEXEC | (directory ? O_DIRECTORY
            : (access & WriteData) == 0 ? O_RDONLY : (access & ReadData) != 0 ? O_RDWR : O_WRONLY);
        fixed (byte* path = Text(name))
        {
            int fd = -1;
            created = false;
            if (create && directory) created = mkdirat(at, path, (ushort)0x1FF) == 0;
            else if (create) created = (fd = openat(at, path, flags | O_CREAT | O_EXCL, (ushort)((attributes & 1) != 0 ? 0x124 : 0x1B6))) >= 0;
            if (create && !created && (errno != EEXIST || disposition == 1)) throw Failure();
            if (fd < 0) fd = openat(at, path, flags | (disposition is 2 or 5 ? O_TRUNC : 0), 0);
            if (fd < 0 && errno == EISDIR) fd = openat(at, path, (flags & ~O_ACCMODE) | O_RDONLY, 0);
            if (fd < 0 && (errno == ELOOP || errno == ENXIO || errno == EACCES && (access & (ReadData | WriteData)) == 0))
                fd = openat(at, path, O_PATH | O_NOFOLLOW | O_CLOEXEC | (directory ? O_DIRECTORY : 0), 0);
            return fd >= 0 ? new SafeFileHandle(fd, true) : throw Failure();
        }
    }

    /// <summary>
    /// Each record of the folder from its start, as listed: its name and its kind. NativeFiles opens
    /// and describes each one, as it does on Windows.
    /// </summary>
    internal static IEnumerable<Entry> Records(SafeFileHandle directory)
    {
        var buffer = new byte[64 * 1024];
        if (lseek(Fd(directory), 0, SEEK_SET) < 0) throw Failure();
        for (int filled; (filled = Read(directory, buffer)) > 0;)
            for (var offset = 0; offset < filled; offset += BitConverter.ToUInt16(buffer, offset + 16))
            {
                var name = buffer.AsSpan(offset + 19);
                var type = buffer[offset + 18];
                yield return new Entry(Encoding.UTF8.GetString(name[..name.IndexOf((byte)0)]), 0,
                    type == DirectoryType ? FileAttributes.Directory : type == LinkType ? FileAttributes.ReparsePoint : FileAttributes.Normal,
                    null, null, null);
            }
    }

    static int Read(SafeFileHandle directory, byte[] buffer)
    {
        fixed (byte* data = buffer)
        {
            var filled = getdents64(Fd(directory), data, buffer.Length);
            return filled >= 0 ? (int)filled : throw Failure();
        }
    }

    internal static Entry Describe(SafeFileHandle handle, string name)
    {
        var status = Status(handle);
        return new Entry(name, IsDirectory(status) ? 0 : (long)status.stx_size, (FileAttributes)Attributes(status),
            (status.stx_mask & STATX_BTIME) != 0 ? Time(status.stx_btime) : null, Time(status.stx_atime), Time(status.stx_mtime));
    }

    /// <summary>Like kernel32: false on failure, with the Windows error left for Check.</summary>
    internal static bool FlushFileBuffers(SafeFileHandle handle)
    {
        if (fsync(Fd(handle)) == 0) return true;
        Marshal.SetLastPInvokeError(Failure().NativeErrorCode);
        return false;
    }

    /// <summary>
    /// Sets the access and write times the request carries (a creation time cannot be set here);
    /// attributes other than 0 make a file read-only or writable, as the read-only bit says.
    /// </summary>
    internal static void SetBasic(SafeFileHandle handle, Request request)
    {
        var times = stackalloc timespec[] { Time(request.AccessUtc), Time(request.WriteUtc) };
        if (futimens(Fd(handle), times) != 0) throw Failure();
        var status = Status(handle);
        mode_t mode = status.stx_mode, writable = S_IWUSR | S_IWGRP | S_IWOTH;
        if (request.Attributes != 0 && !IsDirectory(status)
            && fchmod(Fd(handle), (request.Attributes & FileAttributes.ReadOnly) != 0 ? mode & ~writable : mode | S_IWUSR) != 0)
            throw Failure();
    }

    /// <summary>
    /// Refuses what Windows refuses when a deletion is asked for: a folder that is not empty (145)
    /// and a read-only file (5). The deletion itself is done by Delete, when the handle is closed.
    /// </summary>
    internal static void Disposition(SafeFileHandle handle, bool delete)
    {
        if (!delete) return;
        var status = Status(handle);
        if (!IsDirectory(status) && (status.stx_mode & (ushort)S_IWUSR) == 0) throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
        if (!IsDirectory(status)) return;
        using var listing = OpenRelative(handle, ".", 1, FileShare.ReadWrite, out _, 3, 0, true, false);
        if (Records(listing).Any(entry => entry.Name is not ("." or ".."))) throw new Win32Exception(145);
    }

    /// <summary>Removes the object of a handle whose deletion was asked for, before it is closed.</summary>
    internal static void Delete(SafeFileHandle handle)
    {
        var directory = IsDirectory(Status(handle));
        fixed (byte* path = Text(FinalPath(handle)))
            if (unlinkat(AT_FDCWD, path, directory ? AT_REMOVEDIR : 0) != 0 && errno != ENOENT) throw Failure();
    }

    /// <summary>
    /// An open-file-description lock, never waited for: 33 when another handle holds the range. It is
    /// exclusive, except on a handle that cannot write, where Linux allows only a shared lock (it
    /// still conflicts with the exclusive locks of other handles). A range of no bytes locks nothing.
    /// </summary>
    internal static void Lock(SafeFileHandle handle, long offset, long length, bool unlock = false)
    {
        if (length == 0) return;
        var fd = Fd(handle);
        var range = new flock
        {
            l_type = (short)(unlock ? F_UNLCK : (fcntl(fd, F_GETFL) & O_ACCMODE) == O_RDONLY ? F_RDLCK : F_WRLCK),
            l_whence = (short)SEEK_SET, l_start = offset, l_len = length,
        };
        if (fcntl(fd, F_OFD_SETLK, &range) != 0) throw Failure();
    }

    /// <summary>Moves the object of handle to name inside parent; an existing target is replaced only when asked.</summary>
    internal static void Rename(SafeFileHandle handle, SafeFileHandle parent, string name, bool replace)
    {
        fixed (byte* from = Text(FinalPath(handle)), to = Text(name))
            if (renameat2(AT_FDCWD, from, Fd(parent), to, replace ? 0 : RenameNoReplace) != 0) throw Failure();
    }

    /// <summary>The path the system resolves the open object to, read from /proc/self/fd.</summary>
    internal static string FinalPath(SafeFileHandle handle)
    {
        var buffer = new byte[4096];
        fixed (byte* link = Text($"/proc/self/fd/{Fd(handle)}"), data = buffer)
        {
            var length = (long)readlink(link, data, buffer.Length);
            return length >= 0 ? Encoding.UTF8.GetString(buffer, 0, (int)length) : throw Failure();
        }
    }

    static statx Status(SafeFileHandle handle)
    {
        statx status;
        fixed (byte* empty = Text(""))
            if (statx(Fd(handle), empty, AT_EMPTY_PATH | AT_SYMLINK_NOFOLLOW, STATX_BASIC_STATS | STATX_BTIME, &status) != 0) throw Failure();
        return status;
    }

    static bool IsDirectory(statx status) => (status.stx_mode & (ushort)S_IFMT) == (ushort)S_IFDIR;

    /// <summary>Folder 0x10, link 0x400, a file that cannot be written read-only 0x1, else normal 0x80.</summary>
    static uint Attributes(statx status) =>
        IsDirectory(status) ? 0x10u
        : (status.stx_mode & (ushort)S_IFMT) == (ushort)S_IFLNK ? 0x400u
        : (status.stx_mode & (ushort)S_IWUSR) == 0 ? 0x1u : 0x80u;

    /// <summary>A time before 1601 or beyond DateTime is unknown, as on Windows.</summary>
    static DateTime? Time(statx_timestamp time) => time.tv_sec is > -11644473600L and < 253402300800L
        ? DateTime.UnixEpoch.AddTicks(time.tv_sec * TimeSpan.TicksPerSecond + time.tv_nsec / 100) : null;

    static timespec Time(DateTime? time)
    {
        if (time is not { } value) return new timespec { tv_nsec = UTIME_OMIT };
        var ticks = value.ToFileTimeUtc() - DateTime.UnixEpoch.ToFileTimeUtc();
        var seconds = Math.DivRem(ticks, TimeSpan.TicksPerSecond, out var rest);
        if (rest < 0) { seconds--; rest += TimeSpan.TicksPerSecond; }
        return new timespec { tv_sec = seconds, tv_nsec = (long_t)(rest * 100) };
    }

    static int Fd(SafeFileHandle handle) => (int)handle.DangerousGetHandle();

    static byte[] Text(string text) => Encoding.UTF8.GetBytes(text + "\0");

    /// <summary>The last libc error as the Windows error the callers know.</summary>
    static Win32Exception Failure()
    {
        var error = errno;
        return new Win32Exception(
            error == ENOENT ? 2 : error == ENOTDIR ? 267 : error == EEXIST ? 183 : error == ENOTEMPTY ? 145
            : error == EACCES || error == EPERM || error == EBADF || error == EISDIR ? 5
            : error == EAGAIN ? 33 : error == EXDEV ? 17 : error == EINVAL ? 87 : error == ELOOP ? 1921
            : error == ENAMETOOLONG ? 206 : error == ENOSPC || error == EDQUOT ? 112 : error == EROFS ? 19
            : error == EBUSY || error == ETXTBSY ? 32 : error == EMFILE || error == ENFILE ? 4 : error == ENOMEM ? 8
            : 31);
    }

    [DllImport("libc.so.6", SetLastError = true)]
    static extern nint getdents64(int fd, byte* buffer, nint size);

    [DllImport("libc.so.6", SetLastError = true)]
    static extern int renameat2(int fromDirectory, byte* from, int toDirectory, byte* to, uint flags);
}
