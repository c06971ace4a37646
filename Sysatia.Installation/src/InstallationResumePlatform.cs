using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Sysatia.Installation;

/// <summary>
/// What a resume receipt binds to: the Windows account, the current boot of the computer, and the
/// signed installer that started this setup.
/// </summary>
internal static class InstallationResumePlatform
{
    internal static string User()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value ?? throw new IOException("Le compte Windows est inconnu.");
    }

    /// <summary>
    /// Windows counts its starts in BootId; the same count gives the same identifier, a new start
    /// a new one, in the GUID "N" form.
    /// </summary>
    internal static string Boot()
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
        if (key?.GetValue("BootId") is not int boot)
            throw new IOException("Windows ne permet pas d'identifier ce démarrage. La reprise automatique est indisponible.");
        return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes("Sysatia.Boot|" + boot))[..16]).ToString("N");
    }

    /// <summary>
    /// The executable of the process that started this setup. A parent created after this process
    /// is another program that reused the number, and is refused.
    /// </summary>
    internal static string ParentExecutable()
    {
        using var current = System.Diagnostics.Process.GetCurrentProcess();
        var information = new BasicInformation();
        var status = NtQueryInformationProcess(current.Handle, 0, ref information, Marshal.SizeOf<BasicInformation>(), out _);
        if (status != 0) throw new IOException("Le programme qui a lancé l'installateur est inconnu.", new Win32Exception(RtlNtStatusToDosError(status)));
        var parent = checked((int)information.InheritedFromUniqueProcessId);
        using var handle = OpenProcess(0x1000, false, parent);
        if (handle.IsInvalid || Created(handle) > Created(current.SafeHandle))
            throw new IOException("Le programme qui a lancé l'installateur n'est plus ouvert. Relancez l'installateur.");
        var path = new StringBuilder(32768);
        var length = path.Capacity;
        if (!QueryFullProcessImageNameW(handle, 0, path, ref length))
            throw new IOException("Le programme qui a lancé l'installateur est illisible.", new Win32Exception(Marshal.GetLastWin32Error()));
        return path.ToString();
    }

    /// <summary>The creation time of a running process as a UTC FILETIME.</summary>
    private static long Created(SafeProcessHandle process) =>
        GetProcessTimes(process, out var created, out _, out _, out _) ? created
            : throw new IOException("Windows ne permet pas de lire le démarrage de ce programme.", new Win32Exception(Marshal.GetLastWin32Error()));

    [StructLayout(LayoutKind.Sequential)]
    private struct BasicInformation
    {
        public nint ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId, InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(nint process, int informationClass, ref BasicInformation information, int length, out int returned);

    [DllImport("ntdll.dll")]
    private static extern int RtlNtStatusToDosError(int status);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, StringBuilder path, ref int length);
}
