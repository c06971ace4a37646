namespace Sysatia.Core;

/// <summary>
/// The saved state of a <see cref="ShareNoveltyTracker"/>: the paths seen so far and those still new.
/// </summary>
public sealed record ShareNoveltyState
{
    public bool IsInitialized { get; init; }
    public string[] KnownPaths { get; init; } = [];
    public string[] PendingPaths { get; init; } = [];
}
