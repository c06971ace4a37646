/*
 * Reads, without changing anything, whether the per-user unmanaged MSI product is advertised,
 * registered or removed, and whether the Windows Installer service looks idle. Its queries go
 * through MsiGetProductInfoExW on the "State" property and the service control manager's status
 * query. IsAdvertised and IsRemoved return true only if the service looked idle both before and
 * after the product query.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Sysatia.Installation;

/// <summary>Read-only Windows state check. Mutating MSI APIs remain unavailable.</summary>
internal sealed class WindowsMaintenanceMsiState : IMaintenanceMsiState
{
    private const string AdvertisedState = "1";

    /// <summary>
    /// Shared instance; the class holds no state.
    /// </summary>
    internal static readonly WindowsMaintenanceMsiState Instance = new();

    public bool HasExternalApplicationEntry(MaintenanceMsiIdentity identity)
        => MaintenanceMsiApplicationEntry.Exists(identity);

    internal bool IsAdvertised(MaintenanceMsiIdentity identity)
    {
        MaintenanceMsiCompletion.ValidateIdentity(identity);
        if (!IsInstallerIdle())
        {
            return false;
        }

        // 34 bytes leave room for 16 UTF-16 characters plus a terminator, the length passed below.
        var buffer = Marshal.AllocHGlobal(34);
        try
        {
            var length = 16U;
            var result = Native.MsiGetProductInfoExW(
                identity.ProductCode,
                null,
                Native.UserUnmanaged,
                "State",
                buffer,
                ref length);
            // An unknown product is reported as not advertised rather than as an error.
            if (result == Native.UnknownProduct)
            {
                return false;
            }

            if (result != 0)
            {
                throw new IOException("Windows n'a pas pu vérifier l'état de réparation.",
                    new Win32Exception((int)result));
            }

            // The second idle check discards a state read while an installation could have
            // started.
            return Marshal.PtrToStringUni(buffer) == AdvertisedState &&
                   IsInstallerIdle();
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    internal bool IsRegistered(MaintenanceMsiIdentity identity)
    {
        MaintenanceMsiCompletion.ValidateIdentity(identity);
        // Passing no buffer with a zero length only probes for presence, so success or more-data
        // both mean the product is known.
        var length = 0U;
        var result = Native.MsiGetProductInfoExW(
            identity.ProductCode,
            null,
            Native.UserUnmanaged,
            "State",
            IntPtr.Zero,
            ref length);
        if (result is 0 or Native.MoreData)
        {
            return true;
        }

        if (result == Native.UnknownProduct)
        {
            return false;
        }

        throw new IOException("Windows n'a pas pu vérifier l'ancienne maintenance.",
            new Win32Exception((int)result));
    }

    public bool IsRemoved(MaintenanceMsiIdentity identity)
    {
        MaintenanceMsiCompletion.ValidateIdentity(identity);
        if (!IsInstallerIdle())
        {
            return false;
        }

        // Any answer other than an unknown product means removal has not finished or cannot be
        // confirmed.
        var length = 0U;
        var result = Native.MsiGetProductInfoExW(
            identity.ProductCode,
            null,
            Native.UserUnmanaged,
            "State",
            IntPtr.Zero,
            ref length);
        if (result is 0 or Native.MoreData)
        {
            return false;
        }

        if (result != Native.UnknownProduct)
        {
            throw new IOException("Windows n'a pas pu confirmer la fin du retrait de maintenance.",
                new Win32Exception((int)result));
        }

        // Removal counts as complete only if the service is still idle after the query.
        return IsInstallerIdle();
    }

    /// <summary>
    /// Opens the service manager and the msiserver service with connect and query rights, reads its
    /// process status, and closes both handles in finally blocks.
    /// </summary>
    public bool IsInstallerIdle()
    {
        const uint Connect = 0x0001;
        const uint Query = 0x0004;
        var manager = Native.OpenSCManagerW(null, null, Connect);
        if (manager == IntPtr.Zero)
        {
            throw Failure();
        }

        try
        {
            var service = Native.OpenServiceW(manager, Native.InstallerService, Query);
            if (service == IntPtr.Zero)
            {
                throw Failure();
            }

            try
            {
                if (!Native.QueryServiceStatusEx(
                        service,
                        Native.StatusLevel,
                        out var status,
                        Marshal.SizeOf<Native.Status>(),
                        out _))
                {
                    throw Failure();
                }

                // Idle means stopped and accepting no controls, or running and accepting exactly
                // stop plus shutdown. Pending, paused or other control sets count as busy.
                return (status.State == Native.Stopped && status.Accepted == 0) ||
                       (status.State == Native.Running && status.Accepted == Native.AcceptsStopAndShutdown);
            }
            finally
            {
                Native.CloseServiceHandle(service);
            }
        }
        finally
        {
            Native.CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Must be called right after the failing call, because it reads the last Win32 error that
    /// SetLastError preserves for these imports.
    /// </summary>
    private static IOException Failure() => new(
        "Windows n'a pas pu vérifier si une installation est encore en cours.",
        new Win32Exception(Marshal.GetLastWin32Error()));

    internal static class Native
    {
        internal const uint UserUnmanaged = 2;
        internal const uint MoreData = 234;
        internal const uint UnknownProduct = 1605;
        internal const string InstallerService = "msiserver";
        internal const int StatusLevel = 0;
        internal const uint Stopped = 1;
        internal const uint Running = 4;
        /// <summary>
        /// The stop (1) and shutdown (4) accept flags combined.
        /// </summary>
        internal const uint AcceptsStopAndShutdown = 5;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenServiceW(IntPtr manager, string name, uint access);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool QueryServiceStatusEx(
            IntPtr service,
            int level,
            out Status buffer,
            int size,
            out int needed);

        [DllImport("advapi32.dll")]
        internal static extern bool CloseServiceHandle(IntPtr handle);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiGetProductInfoExW(
            string product,
            string? sid,
            uint context,
            string property,
            IntPtr value,
            ref uint count);

        /// <summary>
        /// Nine unsigned fields in native order, 36 bytes, the size passed to QueryServiceStatusEx.
        /// </summary>
        internal struct Status
        {
            internal uint Type;
            internal uint State;
            internal uint Accepted;
            internal uint Win32Exit;
            internal uint SpecificExit;
            internal uint CheckPoint;
            internal uint WaitHint;
            internal uint Pid;
            internal uint Flags;
        }
    }
}
