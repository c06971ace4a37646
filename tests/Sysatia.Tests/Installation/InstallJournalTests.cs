/*
 * Tests the install journal's lifecycle. A journal started under the root and marked on the
 * installed version folder is read back as the pending transaction at its recorded phase. It
 * verifies against its manifest and owns that folder. Once the manifest digest in its transaction
 * file is rewritten, verification throws and ownership is denied.
 */
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

public sealed class InstallJournalTests : PayloadFixture
{
    [Fact]
    public async Task JournalIsReadBackForItsBuildAndRefusedOnceItsDigestIsChanged()
    {
        var manifest = Manifest();
        var journal = InstallJournal.Create(manifest, null, null, null);
        journal.Begin(Root);
        var target = await Install(manifest);
        journal.Mark(target);
        journal = journal.Record(Root, "FilesVerified");

        var pending = InstallJournal.Pending(Root)!;
        Assert.Equal("FilesVerified", pending.Phase);
        pending.Verify(manifest, null, Root);
        Assert.True(pending.Owns(target));
        // Claiming keeps the former owner's record beside the journal it rewrites.
        Assert.Equal(pending.Claim(Root), InstallJournal.Pending(Root));
        Assert.Single(Directory.GetFiles(Root, $"history-{journal.Id}-*.json"));

        var file = Path.Combine(Root, $"transaction-{journal.Id}.json");
        // Swaps the stored manifest digest for another 64-character value, so the journal read
        // back no longer matches the manifest it was created for.
        await File.WriteAllTextAsync(file, (await File.ReadAllTextAsync(file)).Replace(journal.ManifestHash, new string('0', 64)));
        var tampered = InstallJournal.Pending(Root)!;
        Assert.Throws<IOException>(() => tampered.Verify(manifest, null, Root));
        Assert.False(tampered.Owns(target));
    }
}
