using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sysatia.Installation;

namespace Sysatia.Setup;

/// <summary>
/// The release this setup carries, embedded in Sysatia.Install at build time: Release.json (this
/// build's manifest and maintenance, in the form of a trusted release), and when the build has
/// them History.json, Previous.json, Upgrades.json, Broker.json and RecoveryAuthority.json. The
/// files that the setup runs (payload.zip, Sysatia.Machine.exe, the broker folder…) lie beside it.
/// </summary>
internal sealed record SetupRelease(
    TrustedRelease Current,
    PayloadManifest? Previous,
    TrustedRelease[] History,
    InstallationUpgradeCatalogue? Upgrades,
    InstallationBrokerPackage? Broker,
    RemovalRecoveryAuthority? RecoveryAuthority)
{
    private static SetupRelease? loaded;
    private static readonly JsonSerializerOptions Json = new()
        { MaxDepth = 12, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    internal PayloadManifest Manifest => Current.Manifest;

    /// <summary>
    /// Read once per process. The removal runs from a maintenance folder, whose broker may be the
    /// maintenance helper alone.
    /// </summary>
    internal static SetupRelease Read(bool removal) => loaded ??= Load(removal);

    private static SetupRelease Load(bool removal)
    {
        TrustedRelease current;
        using (Stream release = Resource("Release.json") ??
                   throw new InvalidDataException("Cette fabrication ne contient pas ses données d’installation."))
        {
            current = JsonSerializer.Deserialize<TrustedRelease>(release, Json) ??
                throw new InvalidDataException("Cette fabrication ne contient pas ses données d’installation.");
        }
        PayloadManifest manifest = current.Manifest;
        TrustedRelease[] history;
        using (Stream? stream = Resource("History.json"))
            history = stream is null ? [] : ReleaseHistory.Read(stream, manifest);
        PayloadManifest? previous;
        using (Stream? stream = Resource("Previous.json"))
            previous = stream is null ? null : JsonSerializer.Deserialize<PayloadManifest>(stream, Json);
        InstallationUpgradeCatalogue? upgrades;
        using (Stream? stream = Resource("Upgrades.json"))
            upgrades = stream is null ? null : new(manifest, JsonSerializer.Deserialize<PayloadManifest[]>(stream, Json) ?? []);
        InstallationBrokerPackage? broker;
        using (Stream? stream = Resource("Broker.json"))
            broker = stream is null ? null : InstallationBrokerPackage.Read(stream,
                Path.Combine(AppContext.BaseDirectory, "broker"), manifest, previous, history, upgrades, removal);
        RemovalRecoveryAuthority? authority;
        using (Stream? stream = Resource("RecoveryAuthority.json"))
            authority = stream is null ? null : RemovalRecoveryAuthority.Read(stream, manifest, history);
        return new(current, previous, history, upgrades, broker, authority);
    }

    private static Stream? Resource(string name) =>
        typeof(SetupRelease).Assembly.GetManifestResourceStream("Sysatia.Setup." + name);
}
