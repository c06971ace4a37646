/*
 * Describes a maintenance MSI by byte length, SHA-256 hex text and identity, plus two protocol
 * levels that JSON output omits when they are zero.
 */
using System.Text.Json.Serialization;

namespace Sysatia.Installation;

public sealed record MaintenanceMsiDescriptor(
    long Length,
    string SHA256,
    MaintenanceMsiIdentity Identity)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int RetirementProtocol { get; init; } = 0;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int ExternalUiProtocol { get; init; } = 0;
}
