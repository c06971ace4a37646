using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sysatia.Core;

/// <summary>
/// The host's settings.json: its name, identity, paired computers and shares. Other parts keep
/// their own choices in the same file (Installation reads SchemaVersion and Port, the appearance
/// and startup choices sit beside them), so a save rewrites only the members it owns and keeps the
/// rest. Saves are compare-and-swap on Revision and replace the file atomically.
/// </summary>
public sealed class ConfigurationStore
{
    /// <summary>The same ceiling Installation applies before parsing this file.</summary>
    private const int MaximumBytes = 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly object gate = new();
    private volatile Snapshot? cached;

    private sealed record Snapshot(DateTime WriteTime, long Length, HostConfiguration Configuration);

    public ConfigurationStore(string path) => FilePath = Path.GetFullPath(path);

    public string FilePath { get; }

    /// <summary>A fresh read of the file; throws when it is missing, unreadable or invalid.</summary>
    public HostConfiguration Read() => Parse(ReadDocument() ?? throw new FileNotFoundException(
        "La configuration de Frérèche est introuvable.", FilePath));

    /// <summary>
    /// The configuration authorization decisions use, or null when it cannot be read, which
    /// denies. It is called for every request and every second, so the parsed file is kept until
    /// its write time or length changes.
    /// </summary>
    public HostConfiguration? ReadForAuthorization()
    {
        try
        {
            var file = new FileInfo(FilePath);
            if (!file.Exists) return null;
            // The stamp is taken before the read, so a file replaced in between is read again on
            // the next call rather than kept under a newer stamp.
            var (writeTime, length) = (file.LastWriteTimeUtc, file.Length);
            if (cached is { } known && known.WriteTime == writeTime && known.Length == length)
                return known.Configuration;
            var configuration = Read();
            cached = new(writeTime, length, configuration);
            return configuration;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Saves proposed if the stored revision is still expectedRevision (0 when no configuration is
    /// stored yet) and returns what was written, at the next revision. Only the store issues
    /// epochs: a grant that is added gets new read and modify epochs, a grant whose right changes
    /// a new modify epoch, and a computer that is added or paired again (stored under another
    /// address or certificate) a new association epoch. A new or renamed share needs a name, and a
    /// new share's folder is checked and its identity captured.
    /// </summary>
    public HostConfiguration Save(HostConfiguration proposed, long expectedRevision)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        lock (gate)
        {
            var document = ReadDocument();
            var current = document is null || !document.ContainsKey(nameof(HostConfiguration.Name)) ? null : Parse(document);
            if ((current?.Revision ?? 0) != expectedRevision)
                throw new IOException("La configuration a changé entre-temps. Rouvrez-la pour repartir de son état actuel.");
            var saved = proposed with
            {
                Revision = expectedRevision + 1,
                Shares = [.. proposed.Shares.Select(share => Stamp(share, current?.Shares.FirstOrDefault(s => s.Id == share.Id)))],
                AssociationEpochs = Associations(proposed.Computers, current),
            };
            document ??= [];
            var members = JsonSerializer.SerializeToNode(saved, Json)!.AsObject();
            foreach (var (name, value) in members.ToArray())
            {
                members.Remove(name);
                document[name] = value;
            }
            Write(document);
            var file = new FileInfo(FilePath);
            cached = new(file.LastWriteTimeUtc, file.Length, saved);
            return saved;
        }
    }

    /// <summary>
    /// Records the name a paired computer gave over its authenticated connection. Nothing is
    /// written when the name is unchanged, invalid or the computer is no longer paired.
    /// </summary>
    public void UpdateAuthenticatedPeerName(string fingerprint, string name)
    {
        if (!InstallationName.Valid(name)) return;
        lock (gate)
        {
            var current = Read();
            bool Same(KnownComputer computer) => computer.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase);
            if (!current.Computers.Any(computer => Same(computer) && computer.Name != name)) return;
            Save(current with { Computers = [.. current.Computers.Select(computer => Same(computer) ? computer with { Name = name } : computer)] },
                current.Revision);
        }
    }

    /// <summary>A folder offered for a new share must be an existing local folder, not a link.</summary>
    public static void ValidateNewRoot(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("Choisissez un dossier de cet ordinateur, par exemple C:\\Documents.");
        var directory = new DirectoryInfo(root);
        if (!directory.Exists)
            throw new DirectoryNotFoundException("Ce dossier n'existe pas ou n'est plus accessible.");
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Ce dossier renvoie vers un autre emplacement. Partagez le dossier d'origine.");
    }

    private static LocalShare Stamp(LocalShare share, LocalShare? before)
    {
        if (string.IsNullOrWhiteSpace(share.Name) && share.Name != before?.Name)
            throw new ArgumentException("Donnez un nom à ce partage.");
        var epochs = new Dictionary<string, GrantEpoch>();
        foreach (var (grantee, right) in share.Permissions)
        {
            var held = before?.Permissions.FirstOrDefault(p => p.Key.Equals(grantee, StringComparison.OrdinalIgnoreCase));
            var kept = before?.AuthorizationEpochs?.FirstOrDefault(p => p.Key.Equals(grantee, StringComparison.OrdinalIgnoreCase)).Value;
            // An unchanged grant keeps its epochs, and an unstamped one stays unstamped, so live
            // sessions under it are not retired by an unrelated save.
            var epoch = held is not { Key: not null } previous ? new GrantEpoch(Guid.NewGuid(), Guid.NewGuid())
                : previous.Value != right ? new GrantEpoch(kept?.Read ?? Guid.Empty, Guid.NewGuid())
                : kept;
            if (epoch is not null) epochs[grantee] = epoch;
        }
        if (before is not null) return share with { AuthorizationEpochs = epochs };
        ValidateNewRoot(share.Root);
        return share with { AuthorizationEpochs = epochs, RootIdentity = share.RootIdentity ?? ShareRootIdentity.Capture(share.Root) };
    }

    private static Dictionary<string, Guid> Associations(KnownComputer[] computers, HostConfiguration? current)
    {
        var epochs = new Dictionary<string, Guid>();
        foreach (var computer in computers)
        {
            var before = current?.Computers.FirstOrDefault(c => c.Fingerprint.Equals(computer.Fingerprint, StringComparison.OrdinalIgnoreCase));
            var kept = current?.AssociationEpochs?.FirstOrDefault(p => p.Key.Equals(computer.Fingerprint, StringComparison.OrdinalIgnoreCase));
            // A renamed computer keeps its epoch; any other change is a new pairing.
            if (before is null || before with { Name = computer.Name } != computer) epochs[computer.Fingerprint] = Guid.NewGuid();
            else if (kept is { Key: not null } epoch) epochs[computer.Fingerprint] = epoch.Value;
        }
        return epochs;
    }

    private JsonObject? ReadDocument()
    {
        FileStream stream;
        // Delete sharing lets a save replace the file while it is being read.
        try { stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return null; }
        using (stream)
        {
            if (stream.Length > MaximumBytes)
                throw new InvalidDataException("La configuration de Frérèche est trop volumineuse.");
            try
            {
                return JsonNode.Parse(stream) as JsonObject ?? throw new InvalidDataException("La configuration de Frérèche est illisible.");
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("La configuration de Frérèche est illisible.", exception);
            }
        }
    }

    private static HostConfiguration Parse(JsonObject document)
    {
        HostConfiguration? configuration;
        try { configuration = document.Deserialize<HostConfiguration>(Json); }
        catch (JsonException exception) { throw new InvalidDataException("La configuration de Frérèche est illisible.", exception); }
        // Installation accepts only schema 1; null collections would fail every later lookup.
        if (configuration is not { SchemaVersion: 1, Name: not null, CertificateThumbprint: not null, Computers: not null, Shares: not null } ||
            configuration.Revision < 0 || configuration.Port is < 1 or > 65535 ||
            configuration.Computers.Any(c => c?.Fingerprint is null || c.Name is null || c.Host is null) ||
            configuration.Shares.Any(s => s?.Permissions is null || s.Root is null || s.Name is null))
            throw new InvalidDataException("La configuration de Frérèche est invalide.");
        return configuration;
    }

    private void Write(JsonObject document)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // A unique sibling is written and flushed, then moved over the file, so readers see the old
        // file or the new one and never a partial write.
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(JsonSerializer.SerializeToUtf8Bytes(document, Json));
                stream.Flush(true);
            }
            File.Move(temporary, FilePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
