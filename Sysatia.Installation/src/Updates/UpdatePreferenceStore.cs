/*
 * Persists update-tracking state as a small JSON file beside the configuration file, and refuses
 * catalogues that would move that tracking backwards. Read checks the file size, unknown members
 * and the pairing of sequence and digest. Attempted and Observe both go through Change, which
 * takes an exclusive lock file, re-reads the current state, applies the edit and swaps the result
 * in through a temporary sibling file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;

namespace Sysatia.Installation.Updates;

public sealed record UpdatePreferences(
    long HighestSequence = 0,
    string? CatalogueDigest = null,
    DateTimeOffset? LastAttemptUtc = null
) {
    /// <summary>
    /// Excluded from serialization, so a value returned by Read always carries the default false.
    /// </summary>
    [JsonIgnore]
    public bool AutomaticCheck { get; init; } = false;
}

public sealed class UpdatePreferenceStore {
    private readonly string directory;
    private string StatePath => Path.Combine(directory, "updates.json");
    public string DownloadDirectory => Path.Combine(directory, "update-downloads");
    /// <summary>
    /// The path is made absolute first, so a relative configuration path resolves against the
    /// current directory.
    /// </summary>
    public UpdatePreferenceStore(string configuration) => directory = Path.GetDirectoryName(Path.GetFullPath(configuration))!;
    public UpdatePreferences Read() {
        if (!File.Exists(StatePath)) return new();
        using var file = File.OpenRead(StatePath);
        // Caps the file at 4096 bytes before any parsing.
        if (file.Length > 4096) throw new InvalidDataException("Les préférences de mise à jour ne sont pas lisibles.");
        // Sequence zero may have any digest or none, but any positive sequence needs a
        // 64-character digest. Negative sequences and unknown JSON members are rejected.
        try { var options = new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow }; var state = JsonSerializer.Deserialize<UpdatePreferences>(file, options) ?? throw new InvalidDataException("Préférences de mise à jour absentes."); if (state.HighestSequence < 0 || state.HighestSequence > 0 && (state.CatalogueDigest is null || state.CatalogueDigest.Length != 64)) throw new InvalidDataException("Le suivi de mise à jour est invalide."); return state; }
        catch (JsonException ex) { throw new InvalidDataException("Les préférences de mise à jour ne sont pas lisibles.", ex); }
    }
    public UpdatePreferences Attempted(DateTimeOffset now) => Change(s => s with { LastAttemptUtc = now });
    public UpdatePreferences Observe(VerifiedUpdate update) => Change(s => {
        // Example: with stored sequence 5 and digest A, sequence 4 is rejected, and sequence 5 is
        // rejected unless its digest equals A. Sequence 6 is accepted and replaces both fields.
        if (update.Sequence < s.HighestSequence || update.Sequence == s.HighestSequence && s.CatalogueDigest != update.CatalogueDigest)
            throw new InvalidDataException("Le catalogue est plus ancien ou contradictoire. La mise à jour est refusée.");
        return s with { HighestSequence = update.Sequence, CatalogueDigest = update.CatalogueDigest };
    });
    private UpdatePreferences Change(Func<UpdatePreferences, UpdatePreferences> change) {
        Directory.CreateDirectory(directory);
        using var protection = ExecutableLease.ProtectDirectory(directory);
        // FileShare.None makes a second concurrent opener fail instead of sharing the file, so the
        // read-modify-write below runs for one caller at a time.
        using var mutex = new FileStream(Path.Combine(directory, "updates.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var updated = change(Read());
        // A unique temporary name in the same directory lets Move replace updates.json in one
        // step. The finally block removes the temporary file if the write or the move fails.
        var sibling = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(sibling, JsonSerializer.SerializeToUtf8Bytes(updated)); File.Move(sibling, StatePath, overwrite: true); }
        finally { if (File.Exists(sibling)) File.Delete(sibling); }
        return updated;
    }
}
