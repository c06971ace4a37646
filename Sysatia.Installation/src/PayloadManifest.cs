/*
 * Describes a payload package as JSON-serializable records: package identity, signing certificate
 * details and the list of files it contains.
 */
using System.Text.Json.Serialization;

namespace Sysatia.Installation;

public sealed record PayloadManifest(
    int SchemaVersion,
    string Version,
    string PackageName,
    string Publisher,
    string PackageFamilyName,
    bool LaboratoryOnly,
    string CertificateThumbprint,
    PayloadFile[] Files)
{
    public string? MachineSHA256 { get; init; }

    /// <summary>
    /// A zero value for this or any of the three protocol numbers below is dropped when
    /// serializing, so a manifest with default protocols writes none of these fields.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int MachineNetworkProtocol { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int MachinePayloadProtocol { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int DokanyRemovalProtocol { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CertificateRemovalProtocol { get; init; }

    /// <summary>
    /// Omitted from serialized JSON when null, unlike MachineSHA256, which is always written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CertificateSHA256 { get; init; }
}

/// <summary>
/// Records one file's path, byte length and SHA-256 string.
/// </summary>
public sealed record PayloadFile(
    string Path,
    long Length,
    string SHA256);
