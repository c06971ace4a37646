/*
 * Tests recovery of interrupted install attempts through several cases. A failed first install is
 * rolled back, with its tracking file, from a folder its journal marked, but an unmarked folder is
 * kept. An update's predecessor must be the manifest the journal recorded. Interrupted options
 * pass to a newer build only while the journal stands at its dependency-preparation phase. The
 * upgrade catalogue is bound to one build and its older releases. A Dokany restart stays pending
 * until a different boot id is observed. NothingRegistered reports no registration and no payload
 * claim, and every other member throws NotSupportedException.
 */
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

public sealed class RecoveryTests : PayloadFixture
{
    [Fact]
    public async Task AFailedFirstInstallIsRemovedWithItsTrackingFile()
    {
        var manifest = Manifest();
        // No previous manifest is passed, so this journal describes a first install.
        var journal = InstallJournal.Create(manifest, null, null, null);
        journal.Begin(Root);
        var target = await Install(manifest);
        // Mark writes an ownership marker into the version folder, which is what lets recovery
        // delete it.
        journal.Mark(target);
        // A tracking file naming this version and package family; rollback must remove it along
        // with the folder.
        await File.WriteAllTextAsync(Path.Combine(Root, "current.json"),
            $"{{\"SchemaVersion\":1,\"Version\":\"{manifest.Version}\",\"PackageFamilyName\":\"{manifest.PackageFamilyName}\"}}");

        // After rollback the journal remains, now at phase FirstInstallRolledBack.
        await FirstInstallRecovery.Recover(Root, journal, manifest, new NothingRegistered(), null, requireComplete: true);

        Assert.False(Directory.Exists(target));
        Assert.False(File.Exists(Path.Combine(Root, "current.json")));
        Assert.Equal("FirstInstallRolledBack", InstallJournal.Pending(Root)!.Phase);
    }

    [Fact]
    public async Task AFolderTheAttemptDidNotMarkIsKept()
    {
        var manifest = Manifest();
        var journal = InstallJournal.Create(manifest, null, null, null);
        journal.Begin(Root);
        // The folder is installed but never marked, so recovery throws instead of deleting it.
        var target = await Install(manifest);

        await Assert.ThrowsAsync<IOException>(() =>
            FirstInstallRecovery.Recover(Root, journal, manifest, new NothingRegistered(), null, requireComplete: true));
        Assert.True(File.Exists(Path.Combine(target, "identity.msix")));
    }

    [Fact]
    public void AnUpdateAttemptNeedsItsKnownPredecessor()
    {
        var previous = Manifest("1.1.0.0");
        var manifest = Manifest();
        var first = InstallJournal.Create(manifest, null, null, null);
        // A first-install journal yields no predecessor even when a previous manifest is offered.
        Assert.Null(FirstInstallRecovery.Predecessor(first, manifest, previous, null));

        var update = InstallJournal.Create(manifest, previous, null, null);
        // The catalogue lists the releases this build upgrades from, so the recorded predecessor
        // is found there when none is passed directly.
        var catalogue = new InstallationUpgradeCatalogue(manifest, [previous]);
        Assert.Equal(previous, FirstInstallRecovery.Predecessor(update, manifest, null, catalogue));
        // A manifest other than the one recorded in the journal is refused.
        Assert.Throws<IOException>(() => FirstInstallRecovery.Predecessor(update, manifest, Manifest("1.0.0.0"), null));
    }

    [Fact]
    public void AnInterruptedAttemptKeepsItsChoicesAndOnlyADependencyStepIsHandedOver()
    {
        var manifest = Manifest();
        // The options carry a Dokany upgrade request, and ReadOptions must return them unchanged.
        var options = new InstallationOptions(true, false) { DokanyUpgradeRequest = Guid.NewGuid().ToString("N") };
        var journal = InstallJournal.Create(manifest, null, null, null) with { Options = options };
        journal.Begin(Root);
        // The same build reads back its own journal's options.
        Assert.Equal(options, DependencyPreparationHandoff.ReadOptions(Root, manifest, null, null));

        var newer = Manifest("1.3.0.0");
        journal = journal.Record(Root, "DokanyUpgradePrepared");
        // At DokanyUpgradePrepared, a newer build gets the options only when given the journal's
        // manifest as predecessor. Once the journal moves on to FilesVerified, nothing is handed
        // over.
        Assert.Null(DependencyPreparationHandoff.ReadOptions(Root, newer, null, null));
        Assert.Equal(options, DependencyPreparationHandoff.ReadOptions(Root, newer, manifest, null));
        journal.Record(Root, "FilesVerified");
        Assert.Null(DependencyPreparationHandoff.ReadOptions(Root, newer, manifest, null));
    }

    [Fact]
    public void TheUpgradeCatalogueBelongsToOneBuildAndKnowsOnlyItsReleases()
    {
        var manifest = Manifest();
        var catalogue = new InstallationUpgradeCatalogue(manifest, [Manifest("1.1.0.0")]);
        // RequireCurrent refuses any manifest but the catalogue's own build.
        Assert.Throws<InvalidDataException>(() => catalogue.RequireCurrent(Manifest("1.3.0.0")));
        // A version absent from the catalogue cannot be resolved, even with its correct digest.
        Assert.Throws<IOException>(() => catalogue.ResolveInterrupted("1.0.0.0", InstallJournal.Digest(Manifest("1.0.0.0"))));
        // A catalogue listing a release newer than its own build is refused on construction.
        Assert.Throws<InvalidDataException>(() => new InstallationUpgradeCatalogue(manifest, [Manifest("1.3.0.0")]));
    }

    [Fact]
    public void ADokanyRestartIsNeededUntilWindowsHasStartedAgain()
    {
        var request = Guid.NewGuid().ToString("N");
        // Observing boot-1 records it and reports a restart still needed, and repeating that
        // changes nothing. A different boot id means Windows has started again; after that, even
        // boot-1 reports no restart needed.
        Assert.True(DokanyRestartObservation.ObserveAt(Root, request, 3010, "boot-1"));
        Assert.True(DokanyRestartObservation.ObserveAt(Root, request, 3010, "boot-1"));
        Assert.False(DokanyRestartObservation.ObserveAt(Root, request, 3010, "boot-2"));
        Assert.False(DokanyRestartObservation.ObserveAt(Root, request, 3010, "boot-1"));
    }

    /// <summary>Windows as a first install left it once its identity was withdrawn.</summary>
    private sealed class NothingRegistered : IInstallationSystem
    {
        /// <summary>
        /// Recovery sees no package registration and no claim on any version.
        /// </summary>
        public Task<PackageRegistration?> Inspect() => Task.FromResult<PackageRegistration?>(null);
        public bool HasPayloadClaim(string version) => false;
        /// <summary>
        /// Machine-level, package and shell operations all throw, so a recovery path that reached
        /// one would fail the test.
        /// </summary>
        public Task<MachineResult> Machine(string helper, string hash, MachineOperation operation, bool consent = true) => throw new NotSupportedException();
        public Task<MachineResult> PrepareMachine(string helper, string hash, bool consent, int networkProtocol, bool laboratory) => throw new NotSupportedException();
        public Task<MachineResult> UpgradeDokany(string helper, string hash, string version, string request) => throw new NotSupportedException();
        public Task<DokanyRemovalResult> RemoveDokany(string helper, string hash, string version, string request, int protocol) => throw new NotSupportedException();
        public Task<CertificateRemovalResult> RemoveCertificate(string helper, string hash, string version, string? certificateSHA256, string request) => throw new NotSupportedException();
        public void EnsureRecoveryIdle(int controllerPid, DateTime controllerStartedUtc) => throw new NotSupportedException();
        public void EnsureMaintenanceIdle() => throw new NotSupportedException();
        public void EnsureDriverReady() => throw new NotSupportedException();
        public void Activate() => throw new NotSupportedException();
        public Task<PackageRegistration> Register(string identityPackage, string application, bool restore) => throw new NotSupportedException();
        public Task Remove(PackageRegistration registration) => throw new NotSupportedException();
        public Task EnsureStartMenu(string root, string executable, string? previousExecutable) => throw new NotSupportedException();
        public Task<string?> RemoveStartMenu(string root, string executable) => throw new NotSupportedException();
        public Task<string?> RemoveDesktopShortcut(string root, string executable) => throw new NotSupportedException();
        public string? RemoveStartup(string executable) => throw new NotSupportedException();
        public string? RetargetStartup(string previousExecutable, string executable) => throw new NotSupportedException();
        public Task<string?> ApplyOptions(string root, string executable, string? previousExecutable, InstallationOptions? options) => throw new NotSupportedException();
        public Task InstallMaintenanceMsi(string root, PayloadManifest manifest, MaintenanceMsiPackage package) => throw new NotSupportedException();
        public Task RetireMsiHistory(string root, PayloadManifest manifest, MaintenanceMsiIdentity replacement, TrustedRelease[] history) => throw new NotSupportedException();
        public Task ReleaseHistoricalPayloads(string root, TrustedRelease[] history) => throw new NotSupportedException();
        public Task RetireLegacyMaintenance(string root, PayloadManifest manifest, MaintenanceMsiIdentity replacement, TrustedRelease[] history) => throw new NotSupportedException();
        public void RegisterMaintenance(string root, PayloadManifest manifest, MaintenancePackage package) => throw new NotSupportedException();
        public Task FinalizeMaintenanceMsi(string root, PayloadManifest manifest, MaintenanceMsiDescriptor descriptor, string? source) => throw new NotSupportedException();
        public void RetireTransferredResume(PayloadManifest release, InstallJournal journal) => throw new NotSupportedException();
    }
}
