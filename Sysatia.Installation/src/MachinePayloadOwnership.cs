/*
 * Reports whether the current Windows account holds a claim on one machine payload version, read
 * from a registry value under the local machine hive. HasCurrentAccountClaim opens the tracking
 * key, rejects links, checks ownership and rights through VerifyProtection, then hands the
 * per-version string to HasClaim to parse. A missing key or value means no claim, and every other
 * irregularity throws, so damaged tracking is never read as absence.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Sysatia.Installation;

internal static class MachinePayloadOwnership
{
    internal static bool HasCurrentAccountClaim(string version)
    {
        // Called only to validate; the result is discarded, so a bad version fails before the
        // registry is read.
        InstallationLayout.MachineVersion(version);
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User?.Value ?? throw new IOException("Le compte Windows est inconnu.");
        var status = RegOpenKeyExW(new IntPtr(unchecked((int)0x80000002)), "Software\\SysatiaMachinePayloads", 8, 0x20119, out var key);
        using (key)
        {
            if (status == 2) return false;
            RequireSuccess(status);
            uint type = 0, bytes = 0;
            // This probe must report not found; success or any other status means the key is a
            // link or holds an unexpected value.
            if (RegQueryValueExW(key, "SymbolicLinkValue", IntPtr.Zero, out type, null, ref bytes) != 2) throw new IOException("Le suivi des fichiers partagés contient un lien ou une valeur inattendue.");
            bytes = 0;
            // The size probe must fail as too small and report between 1 and 65,536 bytes.
            if ((status = RegGetKeySecurity(key, 5, null, ref bytes)) != 0x7A || bytes is > 65_536 or 0) throw new IOException("La protection du suivi machine est illisible.");
            var descriptor = new byte[checked((int)bytes)];
            RequireSuccess(RegGetKeySecurity(key, 5, descriptor, ref bytes));
            VerifyProtection(new System.Security.AccessControl.RawSecurityDescriptor(descriptor, 0));
            var name = $"v1:{version}";
            bytes = 0;
            status = RegQueryValueExW(key, name, IntPtr.Zero, out type, null, ref bytes);
            if (status == 2) return false;
            RequireSuccess(status);
            // The value must be a registry string with an even byte count from 2 to 262,144, since
            // it holds UTF-16 text and a terminator.
            if (type is not 1 || bytes < 2 || bytes > 262_144 || bytes % 2 != 0) throw new IOException("Le suivi des fichiers partagés est invalide.");
            var expected = bytes;
            var data = new byte[checked((int)bytes)];
            RequireSuccess(RegQueryValueExW(key, name, IntPtr.Zero, out type, data, ref bytes));
            // The second read must match the first in type and size and end in a two-byte null, so
            // a change between reads is caught.
            if (type is not 1 || bytes != expected || data[^1] != 0 || data[^2] != 0) throw new IOException("Le suivi des fichiers partagés a changé pendant sa lecture.");
            // Dropping the terminator leaves at most 131,071 characters, the limit HasClaim
            // enforces.
            return HasClaim(Encoding.Unicode.GetString(data, 0, data.Length - 2), version, user);
        }
    }

    internal static void VerifyProtection(RawSecurityDescriptor descriptor)
    {
        // The owner must be LocalSystem or Administrators, the access list must not inherit from
        // its parent, and it must hold exactly three entries.
        if (descriptor.Owner?.Value is not ("S-1-5-18" or "S-1-5-32-544")
            || !descriptor.ControlFlags.HasFlag(ControlFlags.DiscretionaryAclProtected)
            || descriptor.DiscretionaryAcl is not { Count: 3 } acl)
            throw new IOException("La protection du suivi machine a changé.");
        var expected = new Dictionary<string, int>
        {
            ["S-1-5-18"] = 0xF003F,
            ["S-1-5-32-544"] = 0xF003F,
            ["S-1-5-32-545"] = 0x20019
        };
        foreach (var value in acl)
        {
            // Each entry must be a plain allow entry inherited by subkeys, for one expected SID
            // with its exact mask; Remove makes a repeated SID fail.
            if (value is not CommonAce ace || ace.IsCallback || ace.AceQualifier != AceQualifier.AccessAllowed
                || ace.AceFlags != AceFlags.ContainerInherit || !expected.Remove(ace.SecurityIdentifier.Value, out var mask) || ace.AccessMask != mask)
                throw new IOException("Les droits du suivi machine ont changé.");
        }
        if (expected.Count != 0) throw new IOException("La protection du suivi machine est incomplète.");
    }

    internal static bool HasClaim(string snapshot, string version, string ownerSid)
    {
        InstallationLayout.MachineVersion(version);
        _ = new SecurityIdentifier(ownerSid);
        if (snapshot.Length > 131_071 || snapshot.Contains('\0')) throw new IOException("Le suivi machine est invalide.");
        var lines = snapshot.Split('\n');
        var current = lines.Length > 0 && lines[0] == "SysatiaMachinePayload/2";
        var start = current ? 5 : 4;
        // Header lines: format tag, exact version, uppercase braced non-empty GUID, 64 uppercase
        // hex characters and, in format 2, 32 more; the text must end with a newline. A format 2
        // text with two entries splits into 8 parts, and the loop reads indices 5 and 6.
        if (lines.Length < start + 1 || lines.Length > 1_030 || lines[^1] != ""
            || !current && lines[0] != "SysatiaMachinePayload/1"
            || lines[1] != version || !Guid.TryParseExact(lines[2], "B", out var copy)
            || copy == Guid.Empty || copy.ToString("B").ToUpperInvariant() != lines[2]
            || !Hex(lines[3], 64) || current && !Hex(lines[4], 32))
            throw new IOException("Le suivi machine ne correspond pas à cette version.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? previous = null;
        for (var index = start; index < lines.Length - 1; index++)
        {
            var entry = lines[index].Split('|');
            // Entries are SID|state in strictly ascending ordinal order, which also rules out
            // duplicates.
            if (entry.Length != 2 || entry[1] is not ("Pending" or "Active" or "Releasing") || !seen.Add(entry[0]) || previous is not null && StringComparer.Ordinal.Compare(previous, entry[0]) >= 0)
                throw new IOException("Les références machine sont invalides.");
            // The SID must parse and print back unchanged; parse errors become IOException.
            try { if (new SecurityIdentifier(entry[0]).Value != entry[0]) throw new IOException("Référence de compte non canonique."); }
            catch (ArgumentException error) { throw new IOException("Référence de compte invalide.", error); }
            previous = entry[0];
        }
        // The 1,030-line limit allows 1,024 entries in format 2 but 1,025 in format 1, which this
        // rejects.
        if (seen.Count > 1_024) throw new IOException("Trop de références machine.");
        // Any of the three states counts as a claim.
        return seen.Contains(ownerSid);
    }

    private static bool Hex(string value, int length) => value.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    private static void RequireSuccess(int status) { if (status != 0) throw new Win32Exception(status, "Le suivi machine ne peut pas être vérifié. Les fichiers sont conservés."); }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegOpenKeyExW(IntPtr parent, string name, uint options, int access, out SafeRegistryHandle key);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueExW(SafeRegistryHandle key, string name, IntPtr reserved, out uint type, byte[]? data, ref uint bytes);
    [DllImport("advapi32.dll")]
    private static extern int RegGetKeySecurity(SafeRegistryHandle key, uint information, byte[]? descriptor, ref uint bytes);
}
