using Sysatia.Core;
using Sysatia.Desktop;
using Sysatia.Dokan;

namespace Sysatia.Tests.Desktop;

public sealed class MountedComputerTests : IDisposable
{
    private readonly CoreFixture fixture = new();

    public void Dispose() => fixture.Dispose();

    [Fact]
    public void AShareTheOwnerWithdrewLeavesTheMountedFolders()
    {
        using var owner = CoreFixture.Certificate("hôte");
        using var guest = CoreFixture.Certificate("invité");
        var computer = CoreFixture.Known("Hôte", owner);
        using var access = new PeerAccess(computer, guest,
            new PeerAliasStore(Path.Combine(fixture.Root, "peer-paths", "hote.json"), computer.Fingerprint), () => true);
        // The drive's DokanInstance exists only once the Dokan driver has mounted it, and Explorer's
        // drive label is only set for a \\Sysatia\ name: the folders the program lists are built
        // without either.
        var mounted = new MountedComputer(access, "R:", PeerVolumeName.ForFingerprint(computer.Fingerprint), null!, new ListingCompleteness());
        Guid photos = Guid.NewGuid(), music = Guid.NewGuid();

        access.Catalogue.Publish([new(photos, "Photos", ShareRight.Read), new(music, "Musique", ShareRight.Read)]);
        mounted.UpdatePresentation();
        access.Catalogue.Publish([new(photos, "Photos", ShareRight.Read)]);
        mounted.UpdatePresentation();

        Assert.Equal([@"R:\Photos"], mounted.Folders.Select(folder => folder.FolderPath));
    }
}
