namespace Sysatia.Installation.Updates;

/// <summary>
/// One release read from a catalogue whose signature and fields UpdateCatalogueVerifier has
/// checked, seen from the installed version it was checked against.
/// </summary>
public sealed class VerifiedUpdate
{
    private readonly UpdateCatalogueVerifier.Manifest manifest;
    private readonly Version current;

    internal VerifiedUpdate(UpdateCatalogueVerifier.Manifest manifest, Version current, string catalogueDigest)
    {
        this.manifest = manifest;
        this.current = current;
        CatalogueDigest = catalogueDigest;
    }

    public string Version => manifest.Version;
    public string Notes => manifest.Notes;
    public string FileName => manifest.FileName;
    public long Length => manifest.Length;
    public string Sha256 => manifest.Sha256;
    public long Sequence => manifest.Sequence;
    public DateTimeOffset ExpiresUtc => manifest.ExpiresUtc;

    /// <summary>Uppercase hex SHA-256 of the signed payload bytes.</summary>
    public string CatalogueDigest { get; }

    public bool IsNewer => System.Version.Parse(manifest.Version) > current;

    /// <summary>
    /// The catalogue lists, in the same canonical four-part form, the installed versions this
    /// release may be applied over.
    /// </summary>
    public bool SupportsCurrentVersion => manifest.SupportedFrom.Contains(current.ToString(4), StringComparer.Ordinal);
}
