/*
 * Gives each published share a stable, unique folder name Windows can show, and resolves paths
 * against those folders. Publish sanitises names with Component, keeps every alias already bound
 * to a share id, adds suffixes on clashes and persists the map when it grows. It then swaps in an
 * immutable PeerNamespaceSnapshot under the lock. Callers read Current once and resolve against
 * that snapshot, so one lookup never mixes two publishes.
 */
using System.Globalization;
using System.Text;
using Sysatia.Core;

namespace Sysatia.Dokan;

public sealed class PeerNamespace
{
    private readonly PeerAliasStore? store;
    private readonly Lock gate = new();
    private readonly Dictionary<Guid, string> aliases = [];
    private PeerNamespaceSnapshot current = new([], 0);
    public PeerNamespaceSnapshot Current { get { lock (gate) return current; } }

    /// <summary>
    /// Loaded aliases are not checked here; the next Publish runs them through ValidateAliases and
    /// throws if any is malformed.
    /// </summary>
    public PeerNamespace(PeerAliasStore? store = null)
    {
        this.store = store;
        if (store is null) return;
        foreach (var pair in store.Read()) aliases.Add(pair.Key, pair.Value);
    }

    public PeerNamespaceSnapshot Publish(IReadOnlyCollection<ShareDescription> shares)
    {
        ArgumentNullException.ThrowIfNull(shares);
        var accepted = shares.ToArray();
        ShareCatalogue.Validate(accepted);
        lock (gate)
        {
            // Un alias persiste tant que le partage est connu : un partage temporairement
            // hors ligne reprend donc exactement le nom sous lequel Windows l'affichait.
            var nextAliases = new Dictionary<Guid, string>(aliases);
            var names = new HashSet<string>(aliases.Values, StringComparer.OrdinalIgnoreCase);
            // Id order makes suffixes deterministic: two new shares named "Photos" get "Photos"
            // and "Photos (2)" by ascending id, whatever order the caller used.
            foreach (var share in accepted.OrderBy(static s => s.Id))
            {
                // A known id keeps its alias even if its Name has since changed.
                if (nextAliases.ContainsKey(share.Id)) continue;
                var baseName = Component(share.Name);
                var candidate = baseName;
                // The set is case-insensitive and already holds persisted aliases, so "photos"
                // beside an existing "Photos" becomes "photos (2)".
                for (var suffix = 2; !names.Add(candidate); suffix++) candidate = $"{baseName} ({suffix})";
                nextAliases.Add(share.Id, candidate);
            }
            var next = new PeerNamespaceSnapshot(accepted.Select(share => new PeerFolder(
                share.Id, share.Name, nextAliases[share.Id], share.Right)).ToArray(), checked(current.Revision + 1));
            // Validation and saving precede any field change, so if either throws, aliases and
            // Current stay as they were.
            ValidateAliases(nextAliases);
            // Aliases are only ever added, so a changed count means new bindings; otherwise
            // nothing is saved.
            if (nextAliases.Count != aliases.Count) store?.Save(nextAliases);
            aliases.Clear();
            foreach (var pair in nextAliases) aliases.Add(pair.Key, pair.Value);
            current = next;
            return next;
        }
    }

    /// <summary>
    /// Throws InvalidDataException on more than 8192 bindings, an empty id, an empty or
    /// over-255-character name, a name Component would alter, or a case-insensitive duplicate.
    /// </summary>
    internal static void ValidateAliases(IReadOnlyDictionary<Guid, string> bindings)
    {
        if (bindings.Count > 8192) throw new InvalidDataException("Historique des noms de partages trop volumineux.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var binding in bindings)
        {
            if (binding.Key == Guid.Empty || string.IsNullOrEmpty(binding.Value) || binding.Value.Length > 255 ||
                Component(binding.Value) != binding.Value || !names.Add(binding.Value))
            {
                throw new InvalidDataException("Historique des noms de partages invalide.");
            }
        }
    }

    private static string Component(string name)
    {
        var output = new StringBuilder();
        foreach (var rune in name.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            output.Append(category is UnicodeCategory.Control or UnicodeCategory.Format ||
                          @"\/:*?""<>|".Contains(rune.ToString(), StringComparison.Ordinal)
                ? '_'
                : rune.ToString());
        }
        // Dots and any white space are trimmed from the end together, so "Photos\u00A0." ends as "Photos".
        var normalized = output.ToString().TrimStart();
        while (normalized.Length > 0 && (normalized[^1] == '.' || char.IsWhiteSpace(normalized[^1]))) normalized = normalized[..^1];
        if (normalized.Length == 0) normalized = "Dossier";
        // Only the part before the first dot is tested, so "con.txt" becomes "_con.txt" and "LPT1"
        // becomes "_LPT1", while "Console" is kept.
        var device = normalized.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (device is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
            device.Length == 4 && (device.StartsWith("COM", StringComparison.Ordinal) || device.StartsWith("LPT", StringComparison.Ordinal)) &&
            "123456789¹²³".Contains(device[3]))
        {
            normalized = "_" + normalized;
        }
        return normalized;
    }
}

public sealed class PeerNamespaceSnapshot
{
    private readonly Dictionary<string, PeerFolder> byAlias;
    private readonly Dictionary<Guid, PeerFolder> byId;
    public IReadOnlyList<PeerFolder> Folders { get; }
    internal long Revision { get; }

    internal PeerNamespaceSnapshot(PeerFolder[] folders, long revision)
    {
        Revision = revision;
        Folders = Array.AsReadOnly([.. folders.OrderBy(static f => f.Alias, StringComparer.OrdinalIgnoreCase)]);
        byAlias = folders.ToDictionary(static f => f.Alias, StringComparer.OrdinalIgnoreCase);
        byId = folders.ToDictionary(static f => f.ShareId);
    }

    public PeerFolder? Find(Guid id) => byId.GetValueOrDefault(id);

    /// <summary>
    /// An empty path or "\" yields the root with a null folder. Otherwise the first component must
    /// match an alias case-insensitively, and the rest becomes the path inside that share, so
    /// "\Photos (2)\2020\a.jpg" gives "\2020\a.jpg".
    /// </summary>
    public bool TryResolve(string? path, out PeerPath resolved)
    {
        resolved = null!;
        if (path is "" or @"\") { resolved = new(null, @"\"); return true; }
        if (path is null || !path.StartsWith('\\') || path.Length > 32_767) return false;
        var components = path[1..].Split('\\');
        var count = components.Length;
        // One trailing backslash is tolerated, so "\Photos\" resolves to that share's root "\"; an
        // empty component elsewhere fails.
        if (components[^1].Length == 0) count--;
        for (var i = 0; i < count; i++)
        {
            if (components[i].Length == 0 || components[i] is "." or ".." ||
                components[i].Length > 255 ||
                components[i].Any(static c => char.IsControl(c) || @"/:*?""<>|".Contains(c)) ||
                components[i].EndsWith('.') || components[i].EndsWith(' '))
            {
                return false;
            }
        }
        if (count == 0 || !byAlias.TryGetValue(components[0], out var folder)) return false;
        resolved = new(folder, count == 1 ? @"\" : @"\" + string.Join('\\', components, 1, count - 1));
        return true;
    }
}
