namespace Sysatia.Installation;

/// <summary>
/// What a removal found of one earlier release: whether its version folder and its maintenance
/// container were present, with snapshots of their metadata files.
/// </summary>
internal sealed record HistoricalRemoval(
    string Version,
    bool PayloadPresent,
    PayloadFile[] Metadata,
    bool MaintenancePresent,
    PayloadFile[] MaintenanceMetadata);
