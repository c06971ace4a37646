/*
 * Checks signed update catalogues and clears stale downloaded installers. UpdateCatalogueVerifier
 * takes a P-256 public key once and, on each Verify call, takes an envelope through several stages
 * in order: a size check, strict JSON parsing, an ECDSA signature check over a context prefix plus
 * the payload, and then field-by-field manifest rules. Any rule that fails ends in an
 * InvalidDataException. UpdateDownloadCache deletes leftover installers whose names follow the
 * pattern that UpdateDownloadClient uses when it creates them. UpdateAccessDeniedException signals
 * an HTTP 401 or 403 reply.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sysatia.Installation.Updates;

public sealed class UpdateCatalogueVerifier
{
    /// <summary>
    /// Caps the raw envelope; the decoded payload is separately held to 32 KiB inside Verify.
    /// </summary>
    public const int MaximumEnvelopeBytes = 64 * 1_024;
    public const long MaximumPackageBytes = 1_024L * 1_024 * 1_024;
    /// <summary>
    /// Goes in front of the payload bytes before signing, so a signature is valid only for this
    /// catalogue format; the trailing NUL ends the prefix.
    /// </summary>
    public const string SigningContext = "Sysatia.UpdateCatalogue.v1\0";
    /// <summary>
    /// Makes a property name that no record parameter matches throw JsonException, which Verify
    /// then wraps.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        MaxDepth = 6,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Outer JSON: a Base64 manifest and a Base64 64-byte raw r||s signature.
    /// </summary>
    private sealed record Envelope(string Payload, string Signature);
    internal sealed record Manifest(int Schema, string Channel, long Sequence, DateTimeOffset IssuedUtc,
        DateTimeOffset ExpiresUtc, string Version, string[] SupportedFrom, string FileName, long Length,
        string Sha256, string Notes);
    /// <summary>
    /// Holds a copy of the validated SubjectPublicKeyInfo; each Verify call imports it into a fresh
    /// ECDsa instance.
    /// </summary>
    private readonly byte[] publicKey;

    public UpdateCatalogueVerifier(ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        using var verifier = ECDsa.Create();
        verifier.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out var read);
        // Rejects trailing bytes after the key structure, and any curve other than P-256 (OID
        // 1.2.840.10045.3.1.7).
        if (read != subjectPublicKeyInfo.Length || verifier.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
        {
            throw new InvalidDataException("Clé de mise à jour invalide.");
        }
        publicKey = subjectPublicKeyInfo.ToArray();
    }

    /// <summary>
    /// A message comes from Require's InvalidDataException directly; library parse or crypto
    /// failures get wrapped into a second InvalidDataException.
    /// </summary>
    public VerifiedUpdate Verify(
        ReadOnlySpan<byte> envelope,
        string currentVersion,
        DateTimeOffset now,
        long minimumSequence)
    {
        try
        {
            Require(envelope.Length > 0 && envelope.Length <= MaximumEnvelopeBytes);
            Require(CanonicalVersion(currentVersion, out var current));

            var document = ReadStrict<Envelope>(envelope);
            Require(document?.Payload is not null && document.Signature is not null);
            var bytes = Convert.FromBase64String(document.Payload);
            var signature = Convert.FromBase64String(document.Signature);
            // A P-256 signature in IEEE P1363 form is exactly 64 bytes (32 for r, 32 for s).
            Require(bytes.Length is > 0 and <= 32 * 1_024 && signature.Length == 64);

            using var verifier = ECDsa.Create();
            verifier.ImportSubjectPublicKeyInfo(publicKey, out _);
            var signed = Encoding.UTF8.GetBytes(SigningContext).Concat(bytes).ToArray();
            // The signature is checked before the manifest is parsed, so the manifest rules only
            // run on authenticated bytes.
            Require(verifier.VerifyData(signed, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

            var manifest = ReadStrict<Manifest>(bytes);
            // minimumSequence lets the caller reject catalogues older than one it has already
            // accepted.
            Require(manifest!.Schema == 1 && manifest.Channel == "private" && manifest.Sequence >= 1 &&
                    manifest.Sequence >= minimumSequence);
            Require(manifest.IssuedUtc.Offset == TimeSpan.Zero && manifest.ExpiresUtc.Offset == TimeSpan.Zero);
            // Allows five minutes of clock skew for the issue time and a lifetime of at most 31
            // days. Example: issued 10:00, now 09:57 passes, because 10:00 <= 10:02.
            Require(manifest.IssuedUtc <= now.AddMinutes(5) && manifest.ExpiresUtc > now &&
                    manifest.ExpiresUtc > manifest.IssuedUtc &&
                    manifest.ExpiresUtc - manifest.IssuedUtc <= TimeSpan.FromDays(31));
            Require(CanonicalVersion(manifest.Version, out var version));
            Require(manifest.SupportedFrom is not null && manifest.SupportedFrom.Length is > 0 and <= 31 &&
                    manifest.SupportedFrom.Distinct(StringComparer.Ordinal).Count() ==
                    manifest.SupportedFrom.Length);
            // Each listed starting version must be canonical and strictly lower than the offered
            // version.
            foreach (var text in manifest.SupportedFrom!)
            {
                Require(CanonicalVersion(text, out var supported) && supported < version);
            }
            // Only letters, digits, dots and hyphens are allowed, so the name cannot contain path
            // or URL separators when it is later resolved against the update root.
            Require(manifest.FileName is not null && Regex.IsMatch(manifest.FileName,
                @"\ASysatia-[A-Za-z0-9][A-Za-z0-9.-]{0,110}\.exe\z", RegexOptions.CultureInvariant));
            Require(manifest.Length is > 0 and <= MaximumPackageBytes);
            Require(manifest.Sha256 is not null && Regex.IsMatch(manifest.Sha256, @"\A[0-9A-Fa-f]{64}\z",
                RegexOptions.CultureInvariant));
            Require(manifest.Notes is not null && manifest.Notes.Length <= 8_192 &&
                    !manifest.Notes.Any(c => char.IsControl(c) && c is not ('\n' or '\r' or '\t')));

            // The returned fingerprint is the uppercase hex SHA-256 of the signed payload bytes.
            return new VerifiedUpdate(manifest, current,
                Convert.ToHexString(SHA256.HashData(bytes)));
        }
        catch (Exception exception) when (exception is JsonException or FormatException or
            CryptographicException or ArgumentException or OverflowException)
        {
            throw new InvalidDataException("Les informations de mise à jour n'ont pas pu être vérifiées.", exception);
        }
    }

    private static bool CanonicalVersion(string text, out Version version) =>
        Version.TryParse(text, out version!) && version.Revision >= 0 && version.ToString(4) == text &&
        new[] { version.Major, version.Minor, version.Build, version.Revision }.All(part => part <= ushort.MaxValue);

    private static void Require(bool condition)
    {
        if (!condition)
        {
            throw new InvalidDataException(
                "Les informations de mise à jour sont invalides, périmées ou non authentifiées.");
        }
    }

    /// <summary>
    /// A first pass keeps a set of names per open object and fails on any repeated key.
    /// Deserialization then applies depth and unmapped-member limits. A JSON null document throws.
    /// </summary>
    private static T? ReadStrict<T>(ReadOnlySpan<byte> bytes)
    {
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { MaxDepth = 6 });
        var keys = new Stack<HashSet<string>>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.StartObject) keys.Push(new HashSet<string>(StringComparer.Ordinal));
            else if (reader.TokenType == JsonTokenType.EndObject) keys.Pop();
            else if (reader.TokenType == JsonTokenType.PropertyName) Require(keys.Peek().Add(reader.GetString()!));
        }
        return JsonSerializer.Deserialize<T>(bytes, Json)
            ?? throw new InvalidDataException("Catalogue absent.");
    }
}

public static class UpdateDownloadCache
{
    internal const string Prefix = "Sysatia-update-";

    /// <summary>
    /// Returns how many files it deleted; a missing directory returns 0.
    /// </summary>
    public static int CleanUnused(string directory)
    {
        if (!Directory.Exists(directory)) return 0;
        using var protection = ExecutableLease.ProtectDirectory(directory);
        var deleted = 0;
        foreach (var file in Directory.EnumerateFiles(directory, Prefix + "*.exe", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            // Accepts only the exact form Prefix plus 32 hex digits (Guid "N" format), matching
            // the names that Download creates.
            if (name.Length != Prefix.Length + 32 || !name.StartsWith(Prefix, StringComparison.Ordinal) ||
                !Guid.TryParseExact(name[Prefix.Length..], "N", out _)) continue;
            try
            {
                // Reparse points are skipped rather than deleted. Files that are locked or denied
                // are silently left in place.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue;
                File.Delete(file);
                deleted++;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return deleted;
    }
}

public sealed class UpdateAccessDeniedException : IOException
{
    public UpdateAccessDeniedException()
        : base("Le serveur de mise à jour est temporairement inaccessible. Réessayez plus tard.")
    {
    }
}
