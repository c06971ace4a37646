/*
 * Keeps a small JSON receipt of accepted terms and certificate as installation-consent.json beside
 * the configuration file. Remember validates its input, then writes a temporary file and moves it
 * over the receipt. Read reports no acceptance for a missing, oversized, unreadable or malformed
 * receipt, or one for another family.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sysatia.Installation;

public sealed class InstallationConsentStore(string configuration)
{
    private string DirectoryPath => Path.GetDirectoryName(Path.GetFullPath(configuration))!;
    private string FilePath => Path.Combine(DirectoryPath, "installation-consent.json");

    /// <summary>
    /// Matches tells that the terms were accepted, CertificateAccepted that the certificate was;
    /// each is true only when the file is readable, the family matches and that digest is the one
    /// recorded. An unreadable or foreign receipt gives neither.
    /// </summary>
    public (bool Matches, bool CertificateAccepted) Read(string family, string termsDigest, string certificateDigest)
    {
        if (!File.Exists(FilePath))
        {
            return (false, false);
        }
        try
        {
            using var source = new ExecutableLease(FilePath);
            // Receipts over 4096 bytes count as not accepted and are not parsed.
            if (source.Stream.Length > 4096) return (false, false);
            var receipt = JsonSerializer.Deserialize<Receipt>(
                source.Stream,
                new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow });
            // Digest comparisons are ordinal and case-sensitive, so callers must pass the same
            // uppercase hex that Remember requires.
            return receipt?.Schema != 1 || receipt.Family != family
                ? (false, false)
                : (receipt.TermsSHA256 == termsDigest, receipt.CertificateSHA256 == certificateDigest);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or System.ComponentModel.Win32Exception)
        {
            return (false, false);
        }
    }

    public void Remember(string family, string termsDigest, string certificateDigest)
    {
        // The family must be non-blank and at most 256 characters, and each digest exactly 64
        // uppercase hex characters; a lowercase digest is rejected.
        if (string.IsNullOrWhiteSpace(family) || family.Length > 256
            || !Digest(termsDigest) || !Digest(certificateDigest))
            throw new ArgumentException("Le consentement d'installation ne peut pas être enregistré.");
        Directory.CreateDirectory(DirectoryPath);
        // The directory lease is held for the whole write and move.
        using var directoryLease = ExecutableLease.ProtectDirectory(DirectoryPath);
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(
                new Receipt(1, family, termsDigest, certificateDigest)));
            // The overwriting move replaces any existing receipt; the cleanup below removes the
            // temporary file only when writing or moving failed.
            File.Move(temporary, FilePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Null or a length other than 64 fails at once; otherwise every character must be 0–9 or A–F.
    /// </summary>
    private static bool Digest(string? value) => value?.Length == 64 && value.All(char.IsAsciiHexDigitUpper);

    private sealed record Receipt(int Schema, string Family, string TermsSHA256, string CertificateSHA256);
}
