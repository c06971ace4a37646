/*
 * Tests that an older release is removed only against digests captured from its own files and
 * ownership marker. A history entry for the current release is refused. A marker naming another
 * build's manifest blocks capture. A tampered capture blocks removal and leaves the marker in
 * place. An untouched capture deletes the folder and retains nothing.
 */
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

public sealed class ReleaseHistoryTests : PayloadFixture
{
    [Fact]
    public async Task AnOlderReleaseIsRemovedOnlyWithItsOwnDigests()
    {
        var current = Manifest();
        var older = Manifest("1.1.0.0");
        TrustedRelease[] history = [new(older, null)];
        Assert.Throws<InvalidDataException>(() => ReleaseHistory.Validate(older, history));
        var journal = InstallJournal.Create(older, null, null, null);
        var target = await Install(older);
        var owner = Path.Combine(target, "installation-owner.json");

        // An owner marker naming another build's manifest keeps the folder.
        journal.Mark(target);
        // Rewrites the marker so it names the current build's manifest digest instead of this
        // journal's.
        await File.WriteAllTextAsync(owner, (await File.ReadAllTextAsync(owner)).Replace(journal.ManifestHash, InstallJournal.Digest(current)));
        await Assert.ThrowsAsync<IOException>(() => ReleaseHistory.Capture(Root, history));

        // Marking again restores the marker with this journal's own digest.
        journal.Mark(target);
        var scope = await ReleaseHistory.Capture(Root, history);
        // Replaces the first metadata digest with non-hexadecimal characters.
        HistoricalRemoval[] tampered = [scope[0] with { Metadata = [scope[0].Metadata[0] with { SHA256 = new string('G', 64) }] }];
        await Assert.ThrowsAsync<IOException>(() => ReleaseHistory.Remove(Root, current, history, tampered));
        Assert.True(File.Exists(owner));

        Assert.Empty(await ReleaseHistory.Remove(Root, current, history, scope));
        Assert.False(Directory.Exists(target));
    }
}
