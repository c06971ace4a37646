using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Sysatia.Installation;

/// <summary>
/// Prepare and Remove: what this account's copy of this release needs from the machine. Prepare
/// trusts the product certificate, installs the Dokany driver when it is missing, opens the
/// firewall to the application for the account's port and records the preparation that
/// AccountNetworkEndpoint.Resolve reads; Remove withdraws the firewall rule and the record.
/// </summary>
internal static class MachineNetwork
{
    /// <summary>
    /// Without a port (network protocol 2) the port is the one this account's settings name, read
    /// the way the installer reads it. Windows' restart code from the driver installer is the
    /// helper's exit code.
    /// </summary>
    internal static async Task<MachineReceipt> Prepare(string owner, bool consent, int? port)
    {
        if (!consent) throw new InvalidOperationException("L'accord pour le certificat de confiance Frérèche est nécessaire.");
        string version = MachineHelper.Version;
        string application = Path.Combine(InstallationLayout.Application(MachinePayload.Manifest(false), MachinePayload.Source(version)), "Sysatia.exe");
        int serverPort = port ?? InstallationNetwork.ReadDefaultPort();
        ProductCertificate.Trust();
        int code = await DokanyPackage.EnsureInstalled();
        Firewall.Allow(RuleName(owner, version), application, serverPort);
        using RegistryKey preparation = MachineRegistry.Create(Preparation(owner, version));
        preparation.SetValue("AllocationProtocol", "1", RegistryValueKind.String);
        preparation.SetValue("Application", application, RegistryValueKind.String);
        preparation.SetValue("ServerPort", serverPort.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
        // The state comes last: a preparation cut short is never read as complete.
        preparation.SetValue("State", "NetworkPrepared", RegistryValueKind.String);
        preparation.Flush();
        return new(code);
    }

    internal static MachineReceipt Remove(string owner)
    {
        string version = MachineHelper.Version;
        InstallationLayout.MachineVersion(version);
        Firewall.Remove(RuleName(owner, version));
        MachineRegistry.Delete(Preparation(owner, version), MachineRegistry.Users);
        return new(0);
    }

    private static string Preparation(string owner, string version) => $@"{MachineRegistry.Users}\{owner}\{version}";

    private static string RuleName(string owner, string version) => $"Frérèche {version} ({owner})";
}

/// <summary>
/// Inbound rules through Windows Firewall's policy object: the application may receive TCP on its
/// port from the local network, on private and domain networks.
/// </summary>
internal static class Firewall
{
    private const int Tcp = 6, Inbound = 1, Permit = 1, DomainAndPrivate = 1 | 2;
    private const int NotFound = unchecked((int)0x80070002);

    internal static void Allow(string name, string application, int port)
    {
        Remove(name);
        Use(policy =>
        {
            dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!)!;
            try
            {
                rule.Name = name;
                rule.Grouping = "Frérèche";
                rule.ApplicationName = application;
                rule.Protocol = Tcp;
                rule.LocalPorts = port.ToString(CultureInfo.InvariantCulture);
                rule.RemoteAddresses = "LocalSubnet";
                rule.Direction = Inbound;
                rule.Action = Permit;
                rule.Profiles = DomainAndPrivate;
                rule.Enabled = true;
                policy.Rules.Add(rule);
            }
            finally { Marshal.FinalReleaseComObject(rule); }
        });
    }

    /// <summary>
    /// Removes every rule of that name; none is no error.
    /// </summary>
    internal static void Remove(string name) => Use(policy =>
    {
        dynamic rules = policy.Rules;
        while (true)
        {
            try { Marshal.FinalReleaseComObject(rules.Item(name)); }
            catch (COMException error) when (error.HResult == NotFound) { return; }
            rules.Remove(name);
        }
    });

    private static void Use(Action<dynamic> use)
    {
        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
        try { use(policy); }
        finally { Marshal.FinalReleaseComObject(policy); }
    }
}
