/*
 * Reads the network port and the user's install choices before installation phases run, and writes
 * those choices back afterwards. The port comes from settings.json under local app data: a missing
 * file or folder gives the default port, and malformed content is rejected outright.
 * InstallationOptions.Read first uses options saved by the handoff journal. Otherwise it derives
 * each choice from the shortcut and startup state left by the previous and catalogued executables.
 * Apply writes the shortcut, startup and theme choices, skipping any that are null.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sysatia.Installation
{
/// <summary>One mutable network-port source before both machine and user installation phases.</summary>
static class InstallationNetwork
{
    internal static int ReadDefaultPort()
    {
        string configuration = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Sysatia", "settings.json");
        return ReadPort(configuration);
    }

    internal static int ReadPort(string path)
    {
        FileStream snapshot;
        // FileShare.Delete lets the settings file be replaced while it is read. Only a missing
        // file or folder yields the default 48732; other I/O errors propagate.
        try { snapshot = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); }
        catch (FileNotFoundException) { return 48732; }
        catch (DirectoryNotFoundException) { return 48732; }
        using (snapshot)
        {
            // Caps the file at 1 MiB before parsing.
            if (snapshot.Length > 1024 * 1024) throw new InvalidDataException("Configuration trop volumineuse pour préparer le réseau.");
            using JsonDocument document = JsonDocument.Parse(snapshot);
            if (document.RootElement.ValueKind is not JsonValueKind.Object)
                throw new InvalidDataException("Configuration réseau invalide.");
            int value = 48732;
            bool port = false;
            bool schemaVersion = false;
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                // SchemaVersion is optional, but when present it must appear once and be the
                // number 1.
                if (property.Name is "SchemaVersion")
                {
                    if (schemaVersion || property.Value.ValueKind is not JsonValueKind.Number ||
                        !property.Value.TryGetInt32(out int version) || version is not 1)
                        throw new InvalidDataException("Version de configuration réseau non prise en charge.");
                    schemaVersion = true;
                }
                // Every property other than Port and SchemaVersion is ignored. {"Port":8080} gives
                // 8080; a port of 0, the string "8080" or a second Port throws; no Port gives
                // 48732.
                if (property.Name is not "Port") continue;
                if (port || property.Value.ValueKind is not JsonValueKind.Number ||
                    !property.Value.TryGetInt32(out value) || value is < 1 or > ushort.MaxValue)
                    throw new InvalidDataException("Port Frérèche invalide. Les réglages sont conservés.");
                port = true;
            }
            return value;
        }
    }

    internal static string PortArgument(int port)
    {
        if (port is < 1 or > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(port));
        // Invariant formatting keeps the digits culture-free, for example 8080 becomes
        // "--server-port=8080".
        return FormattableString.Invariant($"--server-port={port}");
    }
}

/// <summary>Explicit local choices; null means preserve the current choice.</summary>
public sealed record InstallationOptions(bool? DesktopShortcut, bool? StartWithWindows)
{
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public string? DokanyUpgradeRequest { get; init; }
    /// <summary>Seed for the installed app's appearance. Null leaves it unchanged.</summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public bool? DarkTheme { get; init; }

    internal static string Configuration => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sysatia", "settings.json");

    /// <summary>Reads both user-owned choices from one current or journalled intent.</summary>
    public static InstallationOptions? Read(PayloadManifest manifest, PayloadManifest? previous,
        InstallationUpgradeCatalogue? upgrades = null)
    {
        // The catalogue is checked against the manifest before any journal or registration state
        // is read.
        upgrades?.RequireCurrent(manifest);
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Sysatia");
        // Options saved in the journal take precedence over anything read from the current
        // registrations.
        InstallationOptions? journalled = DependencyPreparationHandoff.ReadOptions(root, manifest, previous, upgrades);
        if (journalled is not null) return journalled;
        string executable = Path.Combine(InstallationLayout.Application(manifest,
            Path.Combine(root, "versions", manifest.Version)), "Sysatia.exe");
        string? priorExecutable = previous is null ? null : Path.Combine(InstallationLayout.Application(previous,
            Path.Combine(root, "versions", previous.Version)), "Sysatia.exe");
        // Without a catalogue, each choice is read by comparing only the current executable with
        // the previous one.
        if (upgrades is null) return new(DesktopShortcutRegistration.ChoiceDefault(root, executable, priorExecutable),
            StartupRegistration.Choice(Configuration, executable, priorExecutable));
        // With a catalogue, the executable of each listed upgrade plus the previous one are
        // compared. Duplicates are removed case-insensitively, so each path is read once.
        string[] predecessors = upgrades.Manifests.Select(upgrade => Path.Combine(
            InstallationLayout.Application(upgrade, Path.Combine(root, "versions", upgrade.Version)), "Sysatia.exe"))
            .Append(priorExecutable!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return new(
            ReadKnownChoice(predecessors, predecessor => DesktopShortcutRegistration.ChoiceDefault(root, executable, predecessor)),
            ReadKnownChoice(predecessors, predecessor => StartupRegistration.Choice(Configuration, executable, predecessor)));
    }

    /// <summary>Use one independent predecessor only when all exact listed predecessors agree. Exact equality makes multi-step reads order-independent.</summary>
    internal static bool? ReadKnownChoice(IEnumerable<string> predecessors, Func<string, bool?> read)
    {
        // Example: reads of true, null and true give {true}, so the result is true. True and false
        // disagree and give null, as do all-null reads. An IOException counts as no answer, while
        // other exceptions propagate.
        var values = new HashSet<bool>();
        foreach (string predecessor in predecessors) try { if (read(predecessor) is { } value) values.Add(value); } catch (IOException) { }
        return values.Count is 1 ? values.Single() : null;
    }

    internal static async Task<string?> Apply(string root, string executable, string? previous, InstallationOptions? options)
    {
        // The shortcut is applied and awaited before the startup and theme writes; its returned
        // string is what Apply returns.
        string? shortcut = await DesktopShortcutRegistration.ApplyDefault(root, executable, previous, options?.DesktopShortcut);
        if (options?.StartWithWindows is { } withWindows)
            StartupRegistration.SetEnabled(Configuration, executable, withWindows);
        if (options?.DarkTheme is { } darkTheme) AppearancePreference.Save(Configuration, darkTheme);
        return shortcut;
    }
}

public sealed record InstallationResumeChoice(InstallationOptions Options, bool Update);
}
