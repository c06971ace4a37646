using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Sysatia.Installation;

/// <summary>
/// The helper's keys under HKLM\Software (64-bit view), each with the protection the installer's
/// readers check (MachinePayloadOwnership, AccountNetworkEndpoint): owned by Administrators, a
/// protected DACL granting SYSTEM and Administrators full control and Users read, each inherited
/// by subkeys.
/// </summary>
internal static class MachineRegistry
{
    internal const string Users = @"Sysatia\Installer\Users";

    internal static RegistryKey Software(bool writable) =>
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey("Software", writable)
        ?? throw new IOException("Le registre de cet ordinateur est inaccessible.");

    /// <summary>
    /// Opens the key for writing, creating each missing level; every level gets the protection.
    /// </summary>
    internal static RegistryKey Create(string path)
    {
        RegistryKey key = Software(true);
        foreach (string part in path.Split('\\'))
        {
            using RegistryKey parent = key;
            key = parent.CreateSubKey(part, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.None, Protection());
            key.SetAccessControl(Protection());
        }
        return key;
    }

    internal static RegistryKey? Open(string path, bool writable = false)
    {
        using RegistryKey software = Software(false);
        return software.OpenSubKey(path, writable);
    }

    /// <summary>
    /// Deletes a key with its values, then each parent up to, not including, the stop path, while
    /// it is left empty.
    /// </summary>
    internal static void Delete(string path, string stop)
    {
        using RegistryKey software = Software(true);
        software.DeleteSubKeyTree(path, false);
        for (path = path[..path.LastIndexOf('\\')]; path.Length > stop.Length; path = path[..path.LastIndexOf('\\')])
        {
            using (RegistryKey? key = software.OpenSubKey(path))
            {
                if (key is null) continue;
                if (key.SubKeyCount != 0 || key.ValueCount != 0) return;
            }
            software.DeleteSubKey(path, false);
        }
    }

    private static RegistrySecurity Protection()
    {
        RegistrySecurity security = new();
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        security.SetAccessRuleProtection(true, false);
        foreach ((WellKnownSidType account, RegistryRights rights) in new[]
        {
            (WellKnownSidType.LocalSystemSid, RegistryRights.FullControl),
            (WellKnownSidType.BuiltinAdministratorsSid, RegistryRights.FullControl),
            (WellKnownSidType.BuiltinUsersSid, RegistryRights.ReadKey),
        })
            security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(account, null), rights,
                InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }
}

/// <summary>
/// What became of each removal request, machine-wide, so that a request run again after an
/// interrupted attempt is told apart from a first attempt. One value a request: "Operation|State".
/// </summary>
internal static class MachineRequests
{
    private const string Path = @"Sysatia\Installer\Requests";
    internal const string Attempted = "Attempted";

    internal static string? Read(string request, MachineOperation operation)
    {
        using RegistryKey? key = MachineRegistry.Open(Path);
        if (key?.GetValue(request) is not { } value) return null;
        if (value is not string text || text.Split('|') is not [var named, var state] || named != operation.ToString())
            throw new IOException("Cette demande de retrait appartient à une autre opération.");
        return state;
    }

    internal static void Write(string request, MachineOperation operation, string state)
    {
        using RegistryKey key = MachineRegistry.Create(Path);
        key.SetValue(request, operation + "|" + state, RegistryValueKind.String);
        key.Flush();
    }
}
