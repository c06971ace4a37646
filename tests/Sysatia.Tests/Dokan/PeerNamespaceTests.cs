/*
 * Tests two Dokan-side helpers: PeerNamespace, which turns published shares into folder aliases
 * remembered through a PeerAliasStore file, and ReadPatternTracker, which classifies each
 * completed read by how it follows the one before.
 */
using Sysatia.Core;
using Sysatia.Diagnostics;
using Sysatia.Dokan;

namespace Sysatia.Tests;

public sealed class PeerNamespaceTests : IDisposable
{
    private readonly CoreFixture fixture = new();

    public void Dispose() => fixture.Dispose();

    [Fact]
    public void AliasesAvoidEachOtherAndKeepTheirNameAcrossRestarts()
    {
        var path = Path.Combine(fixture.Root, "peer-paths", "owner.json");
        var fingerprint = new string('A', 64);
        Guid first = new("00000000-0000-0000-0000-000000000001"), second = new("00000000-0000-0000-0000-000000000002"),
            third = new("00000000-0000-0000-0000-000000000003");
        // The first publication stores aliases for shares 2 and 1, whose names differ only in
        // case.
        new PeerNamespace(new PeerAliasStore(path, fingerprint))
            .Publish([new(second, "photos", ShareRight.Read), new(first, "Photos", ShareRight.Read)]);

        var later = new PeerNamespace(new PeerAliasStore(path, fingerprint))
            .Publish([new(second, "photos", ShareRight.Read), new(third, "Photos", ShareRight.Modify)]);

        // A second namespace reading the same file gives share 2 photos (2) and the new share 3
        // Photos (3), so names clashing without regard to case get numbered suffixes that persist.
        Assert.Equal(["photos (2)", "Photos (3)"], later.Folders.Select(folder => folder.Alias));
        // Resolution ignores case and yields the share id with the rest of the path; a path with a
        // .. segment is refused.
        Assert.True(later.TryResolve(@"\PHOTOS (3)\a\b", out var resolved));
        Assert.Equal((third, @"\a\b"), (resolved.Folder!.ShareId, resolved.RelativePath));
        Assert.False(later.TryResolve(@"\photos (2)\..\Photos (3)", out _));

        // A name ending in a no-break space and a dot loses both, so its alias passes the history check.
        Assert.Equal("Photos", new PeerNamespace().Publish([new(first, "Photos\u00A0.", ShareRight.Read)]).Folders[0].Alias);
    }

    [Fact]
    public void OnlyAnUnbrokenSeriesOfReadsIsContiguous()
    {
        // Read wraps one 10-byte read in Begin, Complete and End: Read(0) has nothing before it,
        // Read(10) starts where it ended, Read(50) jumps.
        var tracker = new ReadPatternTracker();
        ReadPattern Read(long offset)
        {
            var observation = tracker.Begin();
            try { return tracker.Complete(observation, offset, 10, true); }
            finally { tracker.End(); }
        }
        var patterns = new[] { Read(0), Read(10), Read(50) };
        // A read completed while another observation is still open yields Unknown, and so does the
        // next read after the overlap.
        var overlapped = tracker.Begin();
        var during = Read(60);
        tracker.Complete(overlapped, 70, 10, true);
        tracker.End();

        Assert.Equal([ReadPattern.Unknown, ReadPattern.Contiguous, ReadPattern.Noncontiguous], patterns);
        Assert.Equal(ReadPattern.Unknown, during);
        Assert.Equal(ReadPattern.Unknown, Read(80));
    }
}
