/*
 * Maps the running executable to the network port to use, taking a port from a per-account,
 * per-version registry record when the executable sits inside the machine-wide versions folder.
 * Resolve checks the executable's location, walks a fixed chain of subkeys down to the current
 * account's SID and the version, reads four string values with Text and hands them to Validate.
 * Every key in that chain is opened through OpenKey, which rejects symbolic links and, for all but
 * the first key, checks owner and DACL with VerifyProtection. HasPreparation walks the same chain
 * but reports a missing key as false instead of throwing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Sysatia.Installation;

public static class AccountNetworkEndpoint
{
    /// <summary>
    /// Executables outside the versions folder get configuredPort unchanged. Inside it, a missing
    /// record or a failed check throws, so there is no fallback to configuredPort.
    /// </summary>
    public static int Resolve(string executable, string? version, int configuredPort)
    {
        var resolved = Path.GetFullPath(executable);
        var versions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Frérèche", "versions") + Path.DirectorySeparatorChar;
        // The trailing separator stops a sibling folder whose name only begins with "versions"
        // from matching.
        if (!resolved.StartsWith(versions, StringComparison.OrdinalIgnoreCase))
        {
            return configuredPort;
        }

        if (version is null)
        {
            throw new InvalidDataException("La version installée est illisible. Relancez l’installateur Frérèche pour la réparer.");
        }

        // The executable must be exactly this path for the given version, so a binary from one
        // version folder cannot use another version's record.
        var expected = Path.Combine(InstallationLayout.MachineVersion(version), "app", "Sysatia.exe");
        if (!resolved.Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("L’emplacement de cette version de Frérèche est incohérent.");
        }

        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value ?? throw new IOException("Le compte Windows est inconnu.");
        // The parent handles stay in their using scope until the method returns, so each
        // DangerousGetHandle value passed to the next Open stays valid. The first key is opened
        // without the protection check. Only the keys below it are verified.
        using var software = Open(new IntPtr(unchecked((int)0x80000002)), "Software", protect: false);
        using var sysatia = Open(software.DangerousGetHandle(), "Sysatia");
        using var installer = Open(sysatia.DangerousGetHandle(), "Installer");
        using var users = Open(installer.DangerousGetHandle(), "Users");
        using var account = Open(users.DangerousGetHandle(), sid);
        using var preparation = Open(account.DangerousGetHandle(), version);
        // Every value is read and checked before Validate runs, so a missing or malformed value
        // throws before any field is compared.
        return Validate(Text(preparation, "AllocationProtocol"), Text(preparation, "State"), Text(preparation, "Application"), Text(preparation, "ServerPort"), expected);
    }

    internal static int Validate(string protocol, string state, string application, string port, string expectedApplication)
    {
        // NumberStyles.None accepts digits only, and the round-trip comparison rejects
        // non-canonical text. For example, "080" parses to 80, but 80 prints as "80", so it
        // throws.
        if (protocol != "1" || state != "NetworkPrepared" || !application.Equals(expectedApplication, StringComparison.OrdinalIgnoreCase)
            || !int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
            || parsed is < 1 or > 65535 || parsed.ToString(CultureInfo.InvariantCulture) != port)
        {
            throw new IOException("La préparation réseau de ce compte est incomplète. Relancez l’installateur Frérèche pour la réparer.");
        }

        return parsed;
    }

    internal static bool HasPreparation(string sid, string version)
    {
        // Round-tripping through SecurityIdentifier rejects anything that is not a SID in
        // canonical form before it is used as a subkey name.
        if (new SecurityIdentifier(sid).Value != sid)
        {
            throw new InvalidDataException("Le compte de préparation réseau est invalide.");
        }

        // This call is made only for its effect, and its result is discarded.
        InstallationLayout.MachineVersion(version);
        using var software = Open(new IntPtr(unchecked((int)0x80000002)), "Software", protect: false);
        // Each level is opened with allowMissing, so the first absent key yields false. A key that
        // exists but is a link, unreadable or badly protected still throws.
        using var sysatia = OpenKey(software.DangerousGetHandle(), "Sysatia", true, true);
        if (sysatia is null)
        {
            return false;
        }

        using var installer = OpenKey(sysatia.DangerousGetHandle(), "Installer", true, true);
        if (installer is null)
        {
            return false;
        }

        using var users = OpenKey(installer.DangerousGetHandle(), "Users", true, true);
        if (users is null)
        {
            return false;
        }
        using var account = OpenKey(users.DangerousGetHandle(), sid, true, true);
        if (account is null)
        {
            return false;
        }

        using var preparation = OpenKey(account.DangerousGetHandle(), version, true, true);
        return preparation is not null;
    }

    internal static void VerifyProtection(RawSecurityDescriptor descriptor)
    {
        var owner = descriptor.Owner?.Value;
        // The owner must be one of the two listed SIDs, and a present but null DACL is rejected
        // like a missing one.
        if (owner is not ("S-1-5-18" or "S-1-5-32-544") ||
            !descriptor.ControlFlags.HasFlag(ControlFlags.DiscretionaryAclPresent) ||
            descriptor.DiscretionaryAcl is not { } acl)
        {
            throw new IOException("Le suivi réseau de cet ordinateur n’est pas protégé.");
        }

        foreach (var raw in acl)
        {
            // Inherit-only entries are skipped because they grant nothing on this key itself.
            if (raw.AceFlags.HasFlag(AceFlags.InheritOnly))
            {
                continue;
            }

            // Deny entries are skipped because they can only remove access.
            if (raw is CommonAce { IsCallback: false, AceQualifier: AceQualifier.AccessDenied })
            {
                continue;
            }

            // Any other kind of entry, including callback and object entries, throws. An allow
            // entry whose mask overlaps 0x500D0026 is accepted only when its trustee is one of the
            // two listed SIDs.
            if (raw is not CommonAce { IsCallback: false, AceQualifier: AceQualifier.AccessAllowed } common ||
                (common.AccessMask & 0x500D0026) is not 0 &&
                common.SecurityIdentifier.Value is not ("S-1-5-18" or "S-1-5-32-544"))
            {
                throw new IOException("Un autre compte peut modifier le suivi réseau, ou ses droits sont inconnus.");
            }
        }
    }

    private static SafeRegistryHandle Open(nint parent, string name, bool protect = true) =>
        OpenKey(parent, name, protect, false) ?? throw new IOException("La préparation réseau est absente.");

    private static SafeRegistryHandle? OpenKey(nint parent, string name, bool protect, bool allowMissing)
    {
        // This option opens a symbolic-link key itself instead of following it, so the check below
        // can detect the link.
        const uint OpenLink = 8;
        var status = RegOpenKeyExW(parent, name, OpenLink, 0x00020119, out var key);
        try
        {
            // Only a missing key returns null. Any other failure throws through RequireSuccess.
            if (allowMissing && status == 2)
            {
                key.Dispose();
                return null;
            }

            RequireSuccess(status);
            var wanted = 0u;
            // The query must report the value as missing. If the value exists or the query fails
            // in another way, the key is refused.
            if (RegQueryValueExW(key, "SymbolicLinkValue", IntPtr.Zero, out var type, null, ref wanted) != 2)
            {
                throw new IOException("Le suivi réseau contient un lien ou une valeur inattendue.");
            }

            if (protect)
            {
                const uint OwnerAndDacl = 5;
                wanted = 0;
                // The sizing call with a null buffer must report status 122 and a size between 1
                // byte and 64 KiB before the buffer is allocated.
                status = RegGetKeySecurity(key, OwnerAndDacl, null, ref wanted);
                if (status != 122 || wanted is > 64 * 1024 or 0)
                {
                    throw new IOException("La protection du suivi réseau est illisible.");
                }

                var descriptor = new byte[wanted];
                RequireSuccess(RegGetKeySecurity(key, OwnerAndDacl, descriptor, ref wanted));
                VerifyProtection(new RawSecurityDescriptor(descriptor, 0));
            }
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    private static string Text(SafeRegistryHandle key, string name)
    {
        const uint REG_SZ = 1;
        var size = 0u;
        RequireSuccess(RegQueryValueExW(key, name, IntPtr.Zero, out var type, null, ref size));
        // An even size between 2 and 8192 bytes fits UTF-16 text with its terminator.
        if (type != REG_SZ || size is < 2 or > 8192 || size % 2 != 0)
        {
            throw new IOException("Le suivi réseau est invalide.");
        }

        var expected = size;
        var data = new byte[size];
        RequireSuccess(RegQueryValueExW(key, name, IntPtr.Zero, out type, data, ref size));
        // A change in type or size between the two reads throws rather than returning a mix of old
        // and new data. The last two bytes must be the UTF-16 null terminator.
        if (type != REG_SZ || size != expected || data[^1] != 0 || data[^2] != 0)
        {
            throw new IOException("Le suivi réseau a changé pendant sa lecture.");
        }

        // The terminator is dropped. For example, "1" is stored as 4 bytes and decodes from the
        // first 2.
        var value = Encoding.Unicode.GetString(data, 0, data.Length - 2);
        if (value.Contains('\0'))
        {
            throw new IOException("Le suivi réseau contient une valeur tronquée.");
        }

        return value;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int RegOpenKeyExW(
        nint parent,
        string name,
        uint options,
        int access,
        out SafeRegistryHandle key);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int RegQueryValueExW(
        SafeRegistryHandle key,
        string name,
        nint reserved,
        out uint type,
        byte[]? data,
        ref uint bytes);

    [DllImport("advapi32.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int RegGetKeySecurity(
        SafeRegistryHandle key,
        uint information,
        byte[]? descriptor,
        ref uint bytes);

    private static void RequireSuccess(int status)
    {
        if (status != 0)
        {
            // A non-zero Win32 status becomes a Win32Exception that carries that status code.
            throw new Win32Exception(status, "La préparation réseau de ce compte est inaccessible. Relancez l’installateur Frérèche pour la réparer.");
        }
    }
}
