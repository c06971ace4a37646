using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Sysatia.Core;

/// <summary>
/// A sysatia request envelope: the operation name plus
/// exactly one payload, all optional fields meaningful per operation. The codec
/// validates presence and sizes before any Core call.
/// </summary>
public sealed record Request
{
    public long RequestId { get; init; }
    /// <summary>
    /// Defaults to 1 when the sender leaves Version unset.
    /// </summary>
    public int Version { get; init; } = 1;
    public required string Op { get; init; }

    // LIST_SHARES / REPLACE_SESSION.
    public Guid? ShareId { get; init; }
    public Guid? ReplacesSession { get; init; }

    // OPEN.
    public string? Query { get; init; }
    public Guid? SearchToken { get; init; }
    public Guid? ListToken { get; init; }
    public bool ListPaged { get; init; }
    /// <summary>
    /// Defaults to a single backslash, so a request that omits Path addresses the root rather than
    /// carrying null.
    /// </summary>
    public string Path { get; init; } = "\\";

    // OFFSET_IO / SET / RENAME.
    public string? Target { get; init; }

    // HANDLE_IO.
    public long Handle { get; init; }
    public long Offset { get; init; }
    public long Length { get; init; }
    public uint Access { get; init; }
    public bool RequireModify { get; init; }

    // CREATE / CREATE_OFFSET.
    public FileShare Share { get; init; }
    /// <summary>
    /// Defaults to FileMode.Open, so a create request that omits Mode opens an existing file
    /// instead of creating one.
    /// </summary>
    public FileMode Mode { get; init; } = FileMode.Open;
    public FileAttributes Attributes { get; init; }
    public FileOptions Options { get; init; }
    public bool Directory { get; init; }

    // SET/QUERY/SET_INFORMATION.
    public bool Flag { get; init; }
    public bool PagingIo { get; init; }
    /// <summary>
    /// Null means no payload was sent, which is distinct from an empty array.
    /// </summary>
    public byte[]? Data { get; init; }
    public DateTime? CreationUtc { get; init; }
    public DateTime? AccessUtc { get; init; }
    public DateTime? WriteUtc { get; init; }
}
