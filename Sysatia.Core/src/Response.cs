namespace Sysatia.Core;

/// <summary>
/// A sysatia reply envelope: the request it answers, a Win32 error code (0 for success) and the
/// payload of that operation. Every member is written on the wire, defaults included.
/// </summary>
public sealed record Response
{
    public long RequestId { get; init; }
    public int Error { get; init; }
    public bool Flag { get; init; }
    /// <summary>
    /// Bytes written for "write"; free bytes for "space", whose total travels in Handle.
    /// </summary>
    public long Value { get; init; }
    public long Handle { get; init; }
    public Entry? Entry { get; init; }
    public Entry[]? Entries { get; init; }
    public byte[]? Data { get; init; }
    public SearchPage? Search { get; init; }
    /// <summary>
    /// Defaults to true, so only a listing page that leaves entries behind says otherwise.
    /// </summary>
    public bool ListComplete { get; init; } = true;
    public Guid? ListToken { get; init; }
    public OpenAuthority? OpenAuthority { get; init; }
    public ShareDescription[]? Shares { get; init; }
    public string? OwnerName { get; init; }
    public Guid? SessionToken { get; init; }
    public string? IdentityToken { get; init; }
}

/// <summary>
/// One page of a name search; Token continues it until Complete. Incomplete marks a search that
/// stopped at a limit or skipped folders it could not read.
/// </summary>
public sealed record SearchPage
{
    public Guid Token { get; init; }
    public bool Complete { get; init; }
    public bool Incomplete { get; init; }
    public SearchHit[] Hits { get; init; } = [];
}

/// <summary>A search result: its name and its path from the share root, starting with a backslash.</summary>
public sealed record SearchHit(string Name, string RelativePath, bool Directory);
