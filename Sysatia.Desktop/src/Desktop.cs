/*
 * Helpers for the desktop app: display labels for known computers, a delayed busy indicator, a
 * listing of the user's and public desktop folders, the bundled release metadata file, and a view
 * of one shared folder inside a mounted computer. Computer labels tell apart entries that share a
 * name or fingerprint prefix by adding just enough fingerprint characters. Release metadata is
 * read and checked on every call, except for the label cached once at type initialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Sysatia.Core;
using Sysatia.Dokan;
using DokanNet;
using System.Text.Json;
using Threading = System.Threading;

namespace Sysatia.Desktop;

internal sealed class ComputerLabels
{
    private readonly Dictionary<string, string> labels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> recipientLabels = new(StringComparer.OrdinalIgnoreCase);
    internal ComputerLabels(IEnumerable<KnownComputer> computers)
    {
        var ordered = computers.ToArray();
        // Fingerprints whose first 16 characters match another computer's are shown in full in
        // recipient labels; every fingerprint must be at least 16 characters long or the range
        // throws.
        var ambiguousIdentities = ordered.GroupBy(c => c.Fingerprint[..16], StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .SelectMany(group => group.Select(c => c.Fingerprint)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var computer in ordered)
            recipientLabels.Add(computer.Fingerprint, computer.Name.Trim() + "\nID " + (ambiguousIdentities.Contains(computer.Fingerprint) ? computer.Fingerprint : computer.Fingerprint[..16]).ToUpperInvariant());
        foreach (var group in ordered.GroupBy(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var members = group.ToArray();
            var length = 8;
            while (members.Length > 1 && length < 64 && members.Select(c => c.Fingerprint[..length]).Distinct(StringComparer.OrdinalIgnoreCase).Count() != members.Length) length++;
            foreach (var computer in members)
                labels.Add(computer.Fingerprint, members.Length == 1 ? computer.Name : $"{computer.Name.Trim()} · installation {computer.Fingerprint[..length].ToUpperInvariant()}");
        }
    }
    /// <summary>
    /// Computers not seen by the constructor fall back to their plain name.
    /// </summary>
    internal string For(KnownComputer computer) => labels.GetValueOrDefault(computer.Fingerprint, computer.Name);
    internal string ForRecipient(KnownComputer computer) => recipientLabels.GetValueOrDefault(computer.Fingerprint, computer.Name.Trim() + "\nID " + computer.Fingerprint[..16].ToUpperInvariant());
    internal string ForFingerprint(string fingerprint) => labels.GetValueOrDefault(fingerprint, "PC");
}

internal sealed class DelayedActivity
{
    private readonly Action<bool, string> present;
    private readonly Func<TimeSpan, Threading.CancellationToken, Threading.Tasks.Task>? delay;
    private Threading.CancellationTokenSource? pending;
    private long generation;
    public DelayedActivity(Action<bool, string> present, Func<TimeSpan, Threading.CancellationToken, Threading.Tasks.Task>? delay = null)
    { this.present = present; this.delay = delay; }
    /// <summary>
    /// Shows the message only if 500 ms pass with no Stop or newer Begin in between. Cancellation
    /// ends the wait silently.
    /// </summary>
    internal async Threading.Tasks.Task Begin(string message)
    {
        // Stop cancels any earlier wait and advances the generation, so that wait can no longer
        // present.
        Stop();
        var current = generation;
        var cancellation = new Threading.CancellationTokenSource();
        pending = cancellation;
        try
        {
            await (delay ?? Threading.Tasks.Task.Delay)(TimeSpan.FromMilliseconds(500), cancellation.Token);
            // The generation check catches a Stop that arrives after the delay completed but
            // before this line runs.
            if (current == generation && !cancellation.IsCancellationRequested) present(true, message);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        { }
        finally
        {
            // A newer Begin may already have replaced pending; only this call's own source is
            // cleared.
            if (ReferenceEquals(pending, cancellation)) pending = null;
            cancellation.Dispose();
        }
    }
    internal void Stop()
    {
        generation++;
        pending?.Cancel();
        pending = null;
        // Hiding always happens, even when nothing was shown.
        present(false, "");
    }
}

internal sealed record DesktopFolder(string Name, string Path, string Location);
internal sealed record DesktopFolderResult(DesktopFolder[] Folders, string[] UnavailableLocations);

internal static class DesktopFolders
{
    internal static DesktopFolderResult Read() => Read(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
    /// <summary>
    /// Folders are keyed by full path, ignoring case, so the personal desktop wins a duplicate. A
    /// desktop that throws on listing adds its French location name to the unavailable list, and
    /// the folders it had already yielded are kept. Results are sorted by name, then location.
    /// </summary>
    internal static DesktopFolderResult Read(string personal, string common)
    {
        var folders = new Dictionary<string, DesktopFolder>(StringComparer.OrdinalIgnoreCase);
        var unavailable = new List<string>();
        foreach (var (path, location) in new[] { (personal, "Bureau personnel"), (common, "Bureau public") })
        {
            // An empty path, such as a missing special folder, is skipped and not reported as
            // unavailable.
            if (string.IsNullOrWhiteSpace(path)) continue;
            try { foreach (var folder in Directory.EnumerateDirectories(path)) folders.TryAdd(System.IO.Path.GetFullPath(folder), new DesktopFolder(System.IO.Path.GetFileName(folder), System.IO.Path.GetFullPath(folder), location)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { unavailable.Add(location); }
        }
        return new DesktopFolderResult(folders.Values.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(f => f.Location).ToArray(), unavailable.ToArray());
    }
}

internal static class DesktopRelease
{
    internal const string FileName = "sysatia-release.json";
    internal const string Unavailable = "Version non disponible";
    internal static string ReadLabel(string applicationDirectory)
    {
        var release = Read(applicationDirectory);
        return release is null ? Unavailable : "Version " + release.Version + (release.LaboratoryOnly == true ? " · laboratoire" : "");
    }
    internal static string? ReadVersion(string applicationDirectory) =>
        Read(applicationDirectory)?.Version;
    private static Release? Read(string applicationDirectory)
    {
        try
        {
            using var file = File.OpenRead(Path.Combine(applicationDirectory, FileName));
            // One byte over the 4096 limit: a full buffer means the file is too large and is
            // rejected.
            var bytes = new byte[4097];
            var count = file.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
            if (count == bytes.Length) return null;
            var release = JsonSerializer.Deserialize<Release>(bytes.AsSpan(0, count));
            return release is { SchemaVersion: 1, LaboratoryOnly: not null } &&
                Version.TryParse(release.Version, out var version) && version.Revision >= 0 &&
                version.ToString(4) == release.Version &&
                !new[] { version.Major, version.Minor, version.Build, version.Revision }.Any(part => part > ushort.MaxValue)
                ? release : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }
    /// <summary>
    /// Read once, the first time the type is used. Later changes to the file are not reflected.
    /// </summary>
    internal static string CurrentLabel { get; } = ReadLabel(AppContext.BaseDirectory);
    private sealed record Release(int SchemaVersion, string Version, bool? LaboratoryOnly);
}

internal sealed class MountedFolder
{
    public MountedFolder(MountedComputer owner, ShareDescription share, string alias)
    { Owner = owner; Share = share; this.alias = alias; }
    private string alias;
    public MountedComputer Owner { get; }
    public KnownComputer Computer => Owner.Computer;
    public ShareDescription Share { get; }
    public string Drive => Owner.Drive;
    /// <summary>
    /// Combines the owner's drive and this folder's alias with a backslash.
    /// </summary>
    public string FolderPath => Drive + @"\" + alias;
    public bool Running => Owner.Running;
    /// <summary>
    /// A folder counts as failed when its owner has stopped or when the owner's access reports this
    /// share's id as failed.
    /// </summary>
    public bool Failed => !Running || Owner.Access.FolderFailed(Share.Id);
    public bool Interrupted => Owner.Access.Interrupted;
}
