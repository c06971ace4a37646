/*
 * Turns installer exceptions and journal phases into diagnostic events, and works out where the
 * installer puts files and whether its folder is reached through a redirection. Each exception
 * gets one tag in a weak table keyed by the exception. An exception tagged at a native call and
 * later passed through Observe or Failure is therefore reported once, with its first operation and
 * native code. Phase maps a phase name and direction to an operation and a started, ok, incomplete
 * or unconfirmed result. InstallationLayout splits manifest files between machine and user
 * locations, and InstallationLocation compares a folder's resolved path with the requested one.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Text.Json;
using Sysatia.Diagnostics;

namespace Sysatia.Installation
{
static class InstallationDiagnostics
{
    /// <summary>
    /// Tags the exception with its native origin and records it at once, then returns the same
    /// instance so a caller can write throw NativeFailure(...).
    /// </summary>
    internal static T NativeFailure<T>(T error, string operation, string kind, int code) where T : Exception
    {
        AnnotateNative(error, operation, kind, code);
        Failure(operation, error);
        return error;
    }

    /// <summary>
    /// GetValue keeps an existing tag, so the first annotation of an exception wins and a later
    /// call cannot overwrite its operation, kind or code. Any exception here is swallowed so
    /// annotation never replaces the real failure.
    /// </summary>
    internal static T AnnotateNative<T>(T error, string operation, string kind, int code) where T : Exception
    {
        try
        {
            failures.GetValue(error, _ => new FailureInfo(operation, kind, code));
        }
        catch
        {
        }
        return error;
    }

    /// <summary>
    /// Tags under kind "none" unless a native tag already exists, then records; the earlier tag
    /// still decides the reported operation.
    /// </summary>
    internal static T AtPhase<T>(T error, string operation) where T : Exception
    {
        try
        {
            failures.GetValue(error, _ => new FailureInfo(operation, "none", null));
        }
        catch
        {
        }
        Failure(operation, error);
        return error;
    }

    /// <summary>
    /// Looks for a tag on the exception and up to 16 inner exceptions. The first untagged
    /// Win32Exception on the way is tagged as "win32" with its NativeErrorCode. A chain with
    /// neither gets a "none" tag on the outer exception.
    /// </summary>
    internal static void Failure(string operation, Exception error)
    {
        try
        {
            FailureInfo? info = null;
            int hops = 16;
            for (Exception? current = error; current is not null && hops-- > 0; current = current.InnerException)
            {
                if (failures.TryGetValue(current, out info)) break;
                if (current is Win32Exception native)
                {
                    info = failures.GetValue(current, _ => new FailureInfo(operation, "win32", native.NativeErrorCode));
                    break;
                }
                // Stops an exception that lists itself as its own inner exception from being
                // walked again.
                if (ReferenceEquals(current, current.InnerException)) break;
            }
            info ??= failures.GetValue(error, _ => new FailureInfo(operation, "none", null));
            // Recorded goes from 0 to 1 only once, even across threads, so a failure rethrown
            // through nested Observe calls emits a single event.
            if (Interlocked.Exchange(ref info.Recorded, 1) != 0) return;
            // The operation stored at first tagging is reported instead of the caller's; an empty
            // stored operation falls back to the caller's.
            string phaseOperation = info.Operation.Length == 0 ? operation : info.Operation;
            if (error is InstallationRestartRequiredException)
                DiagnosticEvents.Record(phaseOperation, "restart-required");
            else if (info.Kind == "none")
                DiagnosticEvents.RecordFailure(phaseOperation, error);
            else
            {
                // Kind "msi" with code 1602 and kind "win32" with code 1223 are recorded as
                // "cancelled". Any other native kind and code, for example "win32" 5, is recorded
                // as "failed".
                string result = info.Kind == "msi" && info.Code == 1602 ||
                    info.Kind == "win32" && info.Code == 1223 ? "cancelled" : "failed";
                DiagnosticEvents.Record(phaseOperation, result, null, null, "native", info.Code, info.Kind);
            }
        }
        catch
        {
            // Diagnostics must not change the failure or install state.
        }
    }

    /// <summary>
    /// Records one outcome of an operation; an exit code is kept with its owner as the native kind.
    /// </summary>
    internal static void Record(string operation, string outcome, int? exitCode = null, string? owner = null) =>
        DiagnosticEvents.Record(operation, outcome, nativeCode: exitCode, nativeKind: owner);

    /// <summary>
    /// A null source version is recorded as "unknown"; the target version is passed through
    /// unchanged, null included.
    /// </summary>
    internal static void Versions(string? from, string? to) =>
        DiagnosticEvents.UpdateMetadata(from ?? "unknown", to);

    /// <summary>
    /// Records and then rethrows with a bare throw, so callers still see the original exception and
    /// its stack.
    /// </summary>
    internal static async Task Observe(string operation, Func<Task> action)
    {
        try { await action(); } catch (Exception error) { Failure(operation, error); throw; }
    }

    internal static void Observe(string operation, Action action)
    {
        try { action(); } catch (Exception error) { Failure(operation, error); throw; }
    }

    /// <summary>
    /// Unknown phases map to "" and Phase then records nothing. "PayloadReleaseAttempted" and
    /// "Complete" appear in both tables: for example, "PayloadReleaseAttempted" gives
    /// "install-rollback" when installing and "uninstall-payload" when removing.
    /// </summary>
    internal static string Operation(string phase, bool removal)
    {
        if (!removal) return phase switch
        {
            "Preparing" => "install-preflight",
            "FilesVerified" => "install-files",
            "DokanyUpgradeAttempted" or "DokanyUpgradePrepared" => "install-dokany",
            "MachineAttempted" or "MachinePrepared" => "install-machine",
            "RegistrationAttempted" or "Registered" => "install-msix",
            "PayloadPrepareAttempted" or "PayloadPrepared" => "install-payload-prepare",
            "PayloadCommitAttempted" or "PayloadCommitted" => "install-payload-commit",
            "PayloadReleaseAttempted" or "FirstInstallRolledBack" or "FirstInstallRollbackPending" => "install-rollback",
            "CleanupAttempted" or "PreviousPayloadReleaseAttempted" or "CompleteCleanupPending" or "Complete" => "install-cleanup",
            _ => "",
        };
        return phase switch
        {
            "NetworkRemovalAttempted" or "NetworkRemoved" => "uninstall-network",
            "PackageRemovalAttempted" or "PackageRemoved" => "uninstall-msix",
            "PayloadReleaseAttempted" or "PayloadReleased" => "uninstall-payload",
            "DokanyRemovalAttempted" or "DokanyPending" => "uninstall-dokany",
            "CertificateRemovalAttempted" or "CertificatePending" => "uninstall-certificate",
            "CleanupPending" or "Complete" or
            "RecoveryRequired" => "uninstall-cleanup",
            _ => "",
        };
    }

    internal static void Phase(string phase, bool removal)
    {
        string operation = Operation(phase, removal);
        // "RestartRequired" is recorded under "install-resume" in both directions, even though
        // neither table maps it.
        if (phase is "RestartRequired")
            DiagnosticEvents.Record("install-resume", "restart-required");
        else if (operation.Length is not 0)
        {
            // "Preparing" and the Attempted phases give "started", the four Pending phases listed
            // give "incomplete", and RecoveryRequired and FirstInstallRollbackPending give
            // "unconfirmed". Every other mapped phase, such as "Registered" or "Complete", gives
            // "ok".
            string result = phase is "Preparing" or
                "DokanyUpgradeAttempted" or
                "MachineAttempted" or
                "RegistrationAttempted" or
                "PayloadPrepareAttempted" or
                "PayloadCommitAttempted" or
                "CleanupAttempted" or
                "PreviousPayloadReleaseAttempted" or
                "NetworkRemovalAttempted" or
                "PackageRemovalAttempted" or
                "PayloadReleaseAttempted" or
                "DokanyRemovalAttempted" or
                "CertificateRemovalAttempted" ? "started" :
                phase is "CleanupPending" or
                    "CompleteCleanupPending" or
                    "DokanyPending" or
                    "CertificatePending" ? "incomplete" :
                phase is "RecoveryRequired" ? "unconfirmed" :
                phase is "FirstInstallRollbackPending" ? "unconfirmed" : "ok";
            DiagnosticEvents.Record(operation, result);
        }
    }

    /// <summary>
    /// Weak keys let a tag disappear with its exception, so the table never keeps failed exceptions
    /// alive.
    /// </summary>
    static readonly ConditionalWeakTable<Exception, FailureInfo> failures = new();

    sealed class FailureInfo
    {
        internal readonly string Operation;
        internal readonly string Kind;
        internal readonly int? Code;
        /// <summary>
        /// Changed only through Interlocked.Exchange: 0 means not yet recorded and 1 means
        /// recorded, which is why it is not readonly.
        /// </summary>
        internal int Recorded;

        public FailureInfo(string operation, string kind, int? code)
        {
            Operation = operation;
            Kind = kind;
            Code = code;
        }
    }
}

public static class InstallationLayout
{
    public static string MachineVersion(string version)
    {
        if (!Version.TryParse(version, out Version? parsed) || parsed.Revision < 0 || parsed.ToString(4) != version ||
            new[] { parsed.Major, parsed.Minor, parsed.Build, parsed.Revision }.Any(static part => part > ushort.MaxValue))
            throw new InvalidDataException("Version de destination invalide.");
        // In a 32-bit process, ProgramFiles would resolve to the x86 folder, so the machine path
        // is only built from a 64-bit process.
        if (!Environment.Is64BitProcess)
            throw new PlatformNotSupportedException("L'installation requiert Windows x64.");
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Frérèche", "versions", version);
    }
    /// <summary>
    /// Validates the manifest first. Protocol 1 places the app under the machine version folder;
    /// any other protocol places it under the given per-user version folder.
    /// </summary>
    public static string Application(PayloadManifest trusted, string userVersion)
    {
        InstallPayload.Validate(trusted);
        return Path.Combine(trusted.MachinePayloadProtocol == 1 ? MachineVersion(trusted.Version) : userVersion, "app");
    }
    /// <summary>
    /// Under protocol 1, paths beginning with "app/" (ordinal, case-sensitive) are machine files
    /// and the rest are user files. Otherwise every file is a user file and the machine list is
    /// empty.
    /// </summary>
    internal static PayloadFile[] UserFiles(PayloadManifest trusted) => trusted.MachinePayloadProtocol == 1 ?
        trusted.Files.Where(static file => !file.Path.StartsWith("app/", StringComparison.Ordinal)).ToArray() : trusted.Files;
    internal static PayloadFile[] MachineFiles(PayloadManifest trusted) => trusted.MachinePayloadProtocol == 1 ?
        trusted.Files.Where(static file => file.Path.StartsWith("app/", StringComparison.Ordinal)).ToArray() : Array.Empty<PayloadFile>();
}

public static class InstallationLocation
{
    [DllImport("kernel32.dll", EntryPoint="CreateFileW", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint mode, uint flags, nint template);
    [DllImport("kernel32.dll", EntryPoint="GetFinalPathNameByHandleW", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint length, uint flags);

    /// <summary>Refuses aliases such as NTFS junctions before installer code resolves relative package/cache paths.</summary>
    public static void RequirePhysicalPath(string directory)
    {
        InstallPayload.RequireOrdinaryUser();
        string requested = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        const uint readAttributes = 0x00000080;
        const uint shared = 0x00000001 | 0x00000002 | 0x00000004;
        const uint openExisting = 0x00000003;
        // Backup semantics lets CreateFile open a directory, and read-attributes access is enough
        // to ask for its final path.
        const uint backupSemantics = 0x02000000;
        using SafeFileHandle handle = CreateFile(requested, readAttributes, shared, nint.Zero, openExisting, backupSemantics, nint.Zero);
        if (handle.IsInvalid) throw new IOException("Le dossier d'installation n'est pas accessible.", new Win32Exception(Marshal.GetLastWin32Error()));
        // 32768 characters covers an extended-length path. A result at or above capacity means the
        // buffer was too small, so it is treated as a failure.
        var final = new StringBuilder(32768);
        uint count = GetFinalPathNameByHandle(handle, final, (uint)final.Capacity, 0);
        if (count is 0 || count >= final.Capacity) throw new IOException("Le dossier d'installation ne peut pas être vérifié.", new Win32Exception(Marshal.GetLastWin32Error()));
        string physical = final.ToString();
        // Drops the \\?\ prefix so the result can be compared with the GetFullPath form of the
        // request.
        if (physical.StartsWith(@"\\?\", StringComparison.Ordinal)) physical = physical[4..];
        // A folder that opens to a different physical location, for example through a junction, is
        // refused; the comparison ignores case like NTFS names.
        if (!string.Equals(Path.TrimEndingDirectorySeparator(physical), requested, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Ouvrez cet installateur depuis l’Explorateur Windows. L’application qui l’a lancé redirige son dossier d’installation.");
    }
}
}
