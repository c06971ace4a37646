/*
 * Checks Windows Installer packages used for per-user maintenance by calling msi.dll directly,
 * turning each failing status into an IOException through Require. Verify and
 * VerifySignedRecoverySource each open an ExecutableLease on the file, check its length and hash
 * or its signature, then its database. They wrap the lease in an instance that owns it until
 * Dispose, and dispose the lease before rethrowing on any failure. Most static helpers reopen a
 * package path and run VerifyDatabase to match product code, version, package code, platform and
 * per-user flags. They then read custom properties through Property, and native handles are closed
 * by MsiHandle in using declarations.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Sysatia.Installation;

public sealed class MaintenanceMsiPackage : IDisposable
{
    /// <summary>
    /// The open file this instance owns; it is set to null by Dispose, after which Path throws
    /// ObjectDisposedException.
    /// </summary>
    private ExecutableLease? lease;

    public string Path => lease?.Path ?? throw new ObjectDisposedException(nameof(MaintenanceMsiPackage));

    public MaintenanceMsiDescriptor Descriptor { get; }

    private MaintenanceMsiPackage(ExecutableLease lease, MaintenanceMsiDescriptor descriptor)
    {
        this.lease = lease;
        Descriptor = descriptor;
    }

    /// <summary>
    /// Builds a descriptor from a signed file rather than checking one. The manifest must be a
    /// non-laboratory build with a certificate hash, and the package must pass its signature check
    /// and declare external UI protocol 1. The resulting descriptor always has both protocols set
    /// to 1.
    /// </summary>
    internal static MaintenanceMsiPackage VerifySignedRecoverySource(
        string source,
        PayloadManifest manifest,
        MaintenanceMsiIdentity identity,
        string installationRoot)
    {
        InstallPayload.RequireOrdinaryUser();
        CandidateInstall.ValidateRelease(manifest);
        MaintenanceMsiCompletion.ValidateIdentity(identity);
        if (manifest.LaboratoryOnly || manifest.CertificateSHA256 is null)
        {
            throw new IOException("Cette fabrication ne permet pas la reprise depuis une source signée.");
        }

        var lease = new ExecutableLease(source);
        try
        {
            var length = lease.Stream.Length;
            // 512L * 1024 * 1024 is 536,870,912 bytes, the same upper bound Validate enforces, so
            // the built descriptor cannot fail on length.
            if (length is < 1 or > 512L * 1024 * 1024)
            {
                throw new IOException("Le paquet de reprise est trop volumineux ou vide.");
            }
            MaintenanceSignature.Require(lease, manifest.CertificateSHA256);
            // A result of 1 already implies, through ReadExternalUiProtocol, that the retirement
            // protocol and the ARP flags are set as required.
            if (ExternalUiProtocol(lease.Path, identity) != 1)
            {
                throw new IOException("Le paquet de reprise ne contient pas le parcours de maintenance attendu.");
            }
            RequireSeparateRetirement(lease.Path, identity);
            // Rewinds so the hash covers the file from its first byte, whatever earlier steps read
            // from the stream.
            lease.Stream.Position = 0;
            var descriptor = new MaintenanceMsiDescriptor(
                lease.Stream.Length,
                Convert.ToHexString(SHA256.HashData(lease.Stream)),
                identity)
            {
                RetirementProtocol = 1,
                ExternalUiProtocol = 1
            };
            Validate(descriptor);
            var package = new MaintenanceMsiPackage(lease, descriptor);
            package.CatalogueFor(installationRoot, manifest);
            return package;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the raw bytes of the package's digital signature stream from the _Streams table in
    /// 4096-byte chunks. A package without that stream fails at the fetch, because Require turns
    /// the no-row status into an IOException.
    /// </summary>
    internal static byte[] ReadEmbeddedSignature(string source)
    {
        // The database is opened without checking product identity, so this works on any MSI file.
        Require(Native.MsiOpenDatabaseW(source, IntPtr.Zero, out var raw));
        using var database = new MsiHandle(raw);
        Require(Native.MsiDatabaseOpenViewW(
            raw,
            "SELECT `Data` FROM `_Streams` WHERE `Name` = '\u0005DigitalSignature'",
            out var rawView));
        using var view = new MsiHandle(rawView);
        Require(Native.MsiViewExecute(rawView, 0));
        Require(Native.MsiViewFetch(rawView, out var rawRecord));
        using var record = new MsiHandle(rawRecord);
        using var memory = new MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            // Reset before each call because MsiRecordReadStream overwrites it with the number of
            // bytes actually copied.
            var read = (uint)buffer.Length;
            Require(Native.MsiRecordReadStream(rawRecord, 1, buffer, ref read));
            if (read == 0)
            {
                break;
            }
            // Caps the signature at 1,048,576 bytes: after 256 full chunks the total sits exactly
            // at the cap, and any further byte throws.
            if (read > buffer.Length || memory.Length + read > 1024L * 1024)
            {
                throw new IOException("La signature du paquet est trop volumineuse.");
            }
            memory.Write(buffer, 0, (int)read);
        }
        // A stream that exists but holds no bytes is rejected here.
        if (memory.Length == 0)
        {
            throw new IOException("La signature du paquet est vide.");
        }
        return memory.ToArray();
    }

    /// <summary>
    /// Compares the package's release and install-folder properties with the manifest version and
    /// the last segment of root. For example, a root of C:\a\b\ is trimmed to C:\a\b, giving the
    /// leaf b.
    /// </summary>
    internal PayloadFile[] CatalogueFor(string root, PayloadManifest manifest)
    {
        var (version, install, catalogue) = ReadInstalledCatalogue(Path, Descriptor.Identity);
        if (version != manifest.Version || install != System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(root)))
        {
            throw new IOException("Le paquet de maintenance ne correspond pas à cette version ou à son emplacement.");
        }
        MaintenanceMsiController.ValidateCatalogue(catalogue, manifest);
        return catalogue;
    }

    /// <summary>
    /// Returns ProductName for the uninstall entry. It requires ARPNOMODIFY and ARPNOREPAIR to be
    /// "1" and ARPNOREMOVE to be absent. ARPSYSTEMCOMPONENT must be absent unless external UI
    /// protocol 1 is declared, which itself demands that it be "1".
    /// </summary>
    internal static string VisibleEntryName(string cache, MaintenanceMsiIdentity identity)
    {
        Require(Native.MsiOpenDatabaseW(cache, IntPtr.Zero, out var raw));
        using var database = new MsiHandle(raw);
        VerifyDatabase(database, identity);
        var name = Property(database, "ProductName");
        var externalUi = ReadExternalUiProtocol(database) == 1;
        if (string.IsNullOrWhiteSpace(name)
            || (!externalUi && Property(database, "ARPSYSTEMCOMPONENT") is not null)
            || Property(database, "ARPNOREMOVE") is not null
            || Property(database, "ARPNOMODIFY") != "1"
            || Property(database, "ARPNOREPAIR") != "1")
        {
            throw new IOException("La nouvelle maintenance ne propose pas l'entrée de désinstallation attendue.");
        }
        return name!;
    }

    /// <summary>
    /// Validates the descriptor before opening the file, so a malformed descriptor fails without
    /// touching disk. The hash comparison ignores case because Validate accepts upper- or
    /// lower-case hex.
    /// </summary>
    public static MaintenanceMsiPackage Verify(string source, MaintenanceMsiDescriptor expected)
    {
        InstallPayload.RequireOrdinaryUser();
        Validate(expected);
        var lease = new ExecutableLease(source);
        try
        {
            // Short-circuit order means the file is hashed only when its length already matches.
            if (lease.Stream.Length != expected.Length
                || !string.Equals(Convert.ToHexString(SHA256.HashData(lease.Stream)), expected.SHA256, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Le paquet de maintenance ne correspond pas à cette fabrication. Il n'a pas été exécuté.");
            }

            Require(Native.MsiOpenDatabaseW(lease.Path, IntPtr.Zero, out var raw));
            using var database = new MsiHandle(raw);
            VerifyDatabase(database, expected.Identity);
            // A descriptor with retirement protocol 0 skips this check and accepts either property
            // value.
            if (expected.RetirementProtocol == 1
                && Property(database, "SYSATIA_RETIREMENT_PROTOCOL") != "1")
            {
                throw new IOException("Ce paquet ne permet pas le retrait séparé de sa maintenance.");
            }
            // Exact equality in both directions: a descriptor with 0 rejects a package declaring
            // 1, and the reverse.
            if (ReadExternalUiProtocol(database) != expected.ExternalUiProtocol)
            {
                throw new IOException("Le parcours de désinstallation du paquet diffère de cette fabrication.");
            }
            return new MaintenanceMsiPackage(lease, expected);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Summary property 9 is the package code and property 7 is the platform;language template,
    /// both strings. Property 15 is the word count, an integer whose bit 8 marks a package that
    /// needs no elevation. Absent or empty ALLUSERS and MSIINSTALLPERUSER keep the install per
    /// user.
    /// </summary>
    private static void VerifyDatabase(MsiHandle database, MaintenanceMsiIdentity identity)
    {
        var productCode = Property(database, "ProductCode");
        var productVersion = Property(database, "ProductVersion");
        if (!SameGuid(productCode, identity.ProductCode) || productVersion != identity.Version)
        {
            throw new IOException("L'identité ou la version du paquet de maintenance est différente de celle attendue.");
        }

        Require(Native.MsiGetSummaryInformationW(database.Value, null, 0, out var rawSummary));
        using var summary = new MsiHandle(rawSummary);
        if (!SameGuid(SummaryText(summary, 9), identity.PackageCode))
        {
            throw new IOException("La révision du paquet de maintenance est différente de celle attendue.");
        }
        var template = SummaryText(summary, 7);
        uint count = 0;
        // A null buffer is enough here because only the type and integer outputs are read.
        Require(Native.MsiSummaryInfoGetPropertyW(summary.Value, 15, out var type, out var revisionFlags,
            out _, null, ref count));
        if (type != 3 || (revisionFlags & 8) == 0
            || !template.StartsWith("x64;", StringComparison.Ordinal)
            || !string.IsNullOrEmpty(Property(database, "ALLUSERS"))
            || !string.IsNullOrEmpty(Property(database, "MSIINSTALLPERUSER")))
        {
            throw new IOException("La maintenance doit être limitée à ce compte Windows et utiliser le format x64 prévu.");
        }
    }

    /// <summary>
    /// Reads the release, install leaf and file list from an installed package's custom
    /// SysatiaMaintenanceFile table. Rows come back in the order the view returns them.
    /// </summary>
    internal static (string Version, string InstallLeaf, PayloadFile[] Files) ReadInstalledCatalogue(
        string cache, MaintenanceMsiIdentity identity)
    {
        // The length and hash given here pass Validate's format checks, so only the identity
        // fields can make it throw.
        Validate(new MaintenanceMsiDescriptor(1, new string('0', 64), identity));
        Require(Native.MsiOpenDatabaseW(cache, IntPtr.Zero, out var raw));
        using var database = new MsiHandle(raw);
        VerifyDatabase(database, identity);
        var version = Property(database, "SYSATIA_RELEASE") ?? throw new IOException("Version de maintenance absente.");
        var installLeaf = Property(database, "SYSATIA_INSTALLLEAF") ?? throw new IOException("Emplacement de maintenance absent.");
        Require(Native.MsiDatabaseOpenViewW(raw,
            "SELECT `Path`,`Length`,`SHA256` FROM `SysatiaMaintenanceFile`", out var rawView));
        using var view = new MsiHandle(rawView);
        Require(Native.MsiViewExecute(rawView, 0));
        var catalogue = new List<PayloadFile>();
        while (true)
        {
            var status = Native.MsiViewFetch(rawView, out var rawRecord);
            // Wrapped before the status check so each fetched record is closed; a zero handle from
            // a failed fetch counts as invalid and is never released.
            using var record = new MsiHandle(rawRecord);
            if (status == 259)
            {
                break;
            }
            Require(status);
            // At most 10,000 rows; the next one throws. NumberStyles.None allows digits only, so a
            // sign, spaces or separators in the length are rejected.
            if (catalogue.Count == 10000
                || !long.TryParse(RecordText(record, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var length))
            {
                throw new IOException("Inventaire de maintenance invalide.");
            }
            catalogue.Add(new PayloadFile(RecordText(record, 1), length, RecordText(record, 3)));
        }
        return (version, installLeaf, catalogue.ToArray());
    }

    internal static void RequireSeparateRetirement(string cache, MaintenanceMsiIdentity identity)
    {
        Require(Native.MsiOpenDatabaseW(cache, IntPtr.Zero, out var raw));
        using var database = new MsiHandle(raw);
        VerifyDatabase(database, identity);
        if (Property(database, "SYSATIA_RETIREMENT_PROTOCOL") != "1")
        {
            throw new IOException("Cette ancienne maintenance ne permet pas le retrait séparé vérifié.");
        }
    }

    /// <summary>
    /// Returns true only for SYSATIA_SOURCE_CLEANUP "1" together with retirement protocol "1", and
    /// false when cleanup is absent. Any other value, including "1" without retirement, throws.
    /// </summary>
    internal static bool CleansRecoverySource(string cache, MaintenanceMsiIdentity identity)
    {
        Require(Native.MsiOpenDatabaseW(cache, IntPtr.Zero, out var raw));
        using var database = new MsiHandle(raw);
        VerifyDatabase(database, identity);
        return Property(database, "SYSATIA_SOURCE_CLEANUP") switch
        {
            "1" when Property(database, "SYSATIA_RETIREMENT_PROTOCOL") == "1" => true,
            null => false,
            _ => throw new IOException("Le protocole de nettoyage de la source de réparation est inconnu.")
        };
    }

    internal static int ExternalUiProtocol(string cache, MaintenanceMsiIdentity identity)
    {
        Require(Native.MsiOpenDatabaseW(cache, IntPtr.Zero, out var raw));
        using var database = new MsiHandle(raw);
        VerifyDatabase(database, identity);
        return ReadExternalUiProtocol(database);
    }

    /// <summary>
    /// Absent means protocol 0 with no further checks. "1" also requires retirement "1",
    /// ARPSYSTEMCOMPONENT "1", no ARPNOREMOVE, and ARPNOMODIFY and ARPNOREPAIR "1"; any other value
    /// throws.
    /// </summary>
    private static int ReadExternalUiProtocol(MsiHandle database)
    {
        var protocol = Property(database, "SYSATIA_EXTERNAL_UI_PROTOCOL") switch
        {
            "1" => 1,
            null => 0,
            _ => throw new IOException("Le protocole de présentation de la désinstallation est inconnu ou incohérent.")
        };
        if (protocol == 1
            && (Property(database, "SYSATIA_RETIREMENT_PROTOCOL") != "1"
                || Property(database, "ARPSYSTEMCOMPONENT") != "1"
                || Property(database, "ARPNOREMOVE") is not null
                || Property(database, "ARPNOMODIFY") != "1"
                || Property(database, "ARPNOREPAIR") != "1"))
        {
            throw new IOException("Le protocole de présentation de la désinstallation est inconnu ou incohérent.");
        }
        return protocol;
    }

    /// <summary>
    /// Rejects a descriptor that is null or lacks an identity, and protocols outside 0 and 1.
    /// External UI 1 without retirement 1 also fails, as does a length outside 1 to 536,870,912
    /// bytes or a hash other than 64 hex characters.
    /// </summary>
    internal static void Validate(MaintenanceMsiDescriptor expected)
    {
        // A null SHA256 makes the length comparison true and throws before All is reached.
        if (expected is null || expected.Identity is null
            || expected.RetirementProtocol is < 0 or > 1 || expected.ExternalUiProtocol is < 0 or > 1
            || (expected.ExternalUiProtocol == 1 && expected.RetirementProtocol != 1)
            || expected.Length is < 1 or > 512L * 1024 * 1024
            || expected.SHA256?.Length != 64
            || !expected.SHA256.All(char.IsAsciiHexDigit)
            || !Guid.TryParseExact(expected.Identity.ProductCode, "B", out var productCode)
            || productCode == Guid.Empty
            || !Guid.TryParseExact(expected.Identity.PackageCode, "B", out var packageCode)
            || packageCode == Guid.Empty
            || !Version.TryParse(expected.Identity.Version, out var version)
            || version.Major > byte.MaxValue
            || version.Minor is < 0 or > byte.MaxValue
            || version.Build is < 0 or > ushort.MaxValue
            || version.Revision != -1
            || version.ToString(3) != expected.Identity.Version)
        {
            throw new IOException("La description du paquet de maintenance est invalide.");
        }
    }

    /// <summary>
    /// Compares parsed values, so hex letter case does not matter; a null or unbraced actual value
    /// gives false.
    /// </summary>
    private static bool SameGuid(string? actual, string expected)
        => Guid.TryParseExact(actual, "B", out var value) && value == Guid.ParseExact(expected, "B");

    /// <summary>
    /// One property of a package's Property table, null when the package does not set it.
    /// </summary>
    internal static string? ReadProperty(string package, string name)
    {
        Require(Native.MsiOpenDatabaseW(package, IntPtr.Zero, out var raw));
        using var database = new MsiHandle(raw);
        return Property(database, name);
    }

    /// <summary>
    /// Looks up one Property row through a parameterized query bound to a one-field record. It
    /// returns null when no row exists and throws when a second row follows the first.
    /// </summary>
    private static string? Property(MsiHandle database, string name)
    {
        Require(Native.MsiDatabaseOpenViewW(database.Value, "SELECT `Value` FROM `Property` WHERE `Property` = ?",
            out var rawView));
        using var view = new MsiHandle(rawView);
        using var record = new MsiHandle(Native.MsiCreateRecord(1));
        if (record.IsInvalid)
        {
            throw new IOException("La lecture du paquet de maintenance a échoué.");
        }
        Require(Native.MsiRecordSetStringW(record.Value, 1, name));
        Require(Native.MsiViewExecute(view.Value, record.Value));
        var status = Native.MsiViewFetch(view.Value, out var rawRecord);
        if (status == 259)
        {
            return null;
        }
        Require(status);
        using var result = new MsiHandle(rawRecord);
        var value = RecordText(result, 1);
        status = Native.MsiViewFetch(view.Value, out var duplicate);
        // Wrapped so a second record, if one was fetched, is closed before the exception leaves.
        using var found = new MsiHandle(duplicate);
        if (status != 259)
        {
            throw new IOException("Une propriété du paquet de maintenance est ambiguë.");
        }
        return value;
    }

    /// <summary>
    /// The first call with a null buffer and zero count reports the length without the terminator,
    /// with status 0 or 234 (more data). The buffer is then sized to that length plus one and the
    /// call repeated. For "abc", count is 3 and the builder holds at least 4 characters.
    /// </summary>
    private static string RecordText(MsiHandle record, uint field)
    {
        uint count = 0;
        var fetch = Native.MsiRecordGetStringW(record.Value, field, null, ref count);
        if (fetch is not (0 or 234) || count > 4096)
        {
            throw new IOException("Une propriété du paquet de maintenance est invalide.");
        }
        var value = new StringBuilder(checked((int)count + 1));
        count = (uint)value.Capacity;
        Require(Native.MsiRecordGetStringW(record.Value, field, value, ref count));
        return value.ToString();
    }

    /// <summary>
    /// Same two-call pattern as RecordText, but type 30 (a string) is required on both calls, so a
    /// property that is not text is rejected.
    /// </summary>
    private static string SummaryText(MsiHandle summary, uint property)
    {
        uint count = 0;
        var fetch = Native.MsiSummaryInfoGetPropertyW(summary.Value, property, out var type, out _,
            out _, null, ref count);
        if (fetch is not (0 or 234) || type != 30 || count > 4096)
        {
            throw new IOException("Les métadonnées du paquet de maintenance sont invalides.");
        }
        var value = new StringBuilder(checked((int)count + 1));
        count = (uint)value.Capacity;
        Require(Native.MsiSummaryInfoGetPropertyW(summary.Value, property, out type, out _, out _, value, ref count));
        if (type != 30)
        {
            throw new IOException("Les métadonnées du paquet de maintenance ont changé.");
        }
        return value.ToString();
    }

    private sealed class MsiHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Zero and -1 count as invalid handles, so they are never passed to MsiCloseHandle.
        /// </summary>
        internal MsiHandle(uint value) : base(true) => SetHandle((IntPtr)value);

        /// <summary>
        /// The checked cast throws OverflowException if the stored handle does not fit in a uint.
        /// </summary>
        internal uint Value => checked((uint)handle.ToInt64());

        protected override bool ReleaseHandle() => Native.MsiCloseHandle(Value) == 0;
    }

    private static class Native
    {
        [DllImport("msi.dll")]
        internal static extern uint MsiRecordReadStream(uint record, uint field, byte[] buffer, ref uint bytes);
        /// <summary>
        /// IntPtr.Zero as persistence opens the database read-only.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiOpenDatabaseW(string path, IntPtr persistence, out uint database);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiDatabaseOpenViewW(uint database, string query, out uint view);
        [DllImport("msi.dll")]
        internal static extern uint MsiCreateRecord(uint fields);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiRecordSetStringW(uint record, uint field, string text);
        [DllImport("msi.dll")]
        internal static extern uint MsiViewExecute(uint view, uint record);
        [DllImport("msi.dll")]
        internal static extern uint MsiViewFetch(uint view, out uint record);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiRecordGetStringW(uint record, uint field, StringBuilder? text, ref uint count);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiGetSummaryInformationW(uint database, string? path, uint updateCount, out uint summary);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiSummaryInfoGetPropertyW(uint summary, uint property, out uint type,
            out int integer, out FILETIME time, StringBuilder? text, ref uint count);
        [DllImport("msi.dll")]
        internal static extern uint MsiCloseHandle(uint handle);
    }

    /// <summary>
    /// Any nonzero status, including 259 from a fetch with no row, becomes an IOException whose
    /// inner Win32Exception carries the code.
    /// </summary>
    private static void Require(uint result)
    {
        if (result != 0)
        {
            throw new IOException("Windows n'a pas pu vérifier le paquet de maintenance.",
                new Win32Exception(unchecked((int)result)));
        }
    }

    /// <summary>
    /// Safe to call more than once; after the first call the lease is null and Path throws.
    /// </summary>
    public void Dispose()
    {
        lease?.Dispose();
        lease = null;
    }
}
