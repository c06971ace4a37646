/*
 * Checks ConfigurationStore through snapshots that Save takes together with the revision the
 * caller read, and returns with the revision raised by one. A stale revision or a blank share name
 * is refused and leaves the file as it was. The store issues authorization epochs for each peer a
 * share grants, and association epochs for paired computers. A rename keeps those epochs, while a
 * new grant, a raised right or a new address gets a fresh one. Saving keeps JSON members the store
 * does not model, and an unparsable file makes ReadForAuthorization return null while Read throws.
 */
using System.Text.Json.Nodes;
using Sysatia.Core;

namespace Sysatia.Tests;

public sealed class ConfigurationStoreTests : IDisposable
{
    /// <summary>
    /// Supplies the temporary root under which each store and shared folder is created, and is
    /// deleted in Dispose.
    /// </summary>
    private readonly CoreFixture fixture = new();
    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 identity = CoreFixture.Certificate("host");
    /// <summary>
    /// The peer's fingerprint is the key under which grants and association epochs are recorded.
    /// </summary>
    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 peer = CoreFixture.Certificate("peer");

    /// <summary>
    /// The certificates are released before the fixture deletes its temporary folder with
    /// everything saved in it.
    /// </summary>
    public void Dispose() { identity.Dispose(); peer.Dispose(); fixture.Dispose(); }

    [Fact]
    public void GrantsGetNewEpochsOnlyWhenAddedOrChanged()
    {
        var known = CoreFixture.Known("Pair", peer);
        // The first save already lists the peer as a known computer, so its fingerprint can hold a
        // grant.
        var store = fixture.Store("Hôte", identity, known);
        var pin = known.Fingerprint;
        // Five saves follow, each starting from the previous result's Revision, so the last one is
        // start.Revision + 5.
        var start = store.Read();
        // A share that arrives with its folder identity keeps it; its folder must exist.
        var share = new LocalShare(Guid.NewGuid(), "Photos", fixture.Root, new() { [pin] = ShareRight.Read }, "0000ABCD-0000000100000002");

        var granted = store.Save(start with { Shares = [share] }, start.Revision);
        // Holds both a Read and a Modify epoch for the pin, since Read is granted here.
        var first = granted.Shares[0].AuthorizationEpochs![pin];
        // Starts from the saved share, so its epochs travel with it, and only the name changes.
        var renamed = store.Save(granted with { Shares = [granted.Shares[0] with { Name = "Images" }] }, granted.Revision);
        // Built from the original share, which carries no epochs, so the kept Read epoch asserted
        // below comes from the stored grant, while raising to Modify issues a new Modify epoch.
        var raised = store.Save(renamed with { Shares = [share with { Permissions = new() { [pin] = ShareRight.Modify } }] }, renamed.Revision);
        // An empty permission map removes the pin's epochs entirely instead of keeping stale ones.
        var revoked = store.Save(raised with { Shares = [share with { Permissions = [] }] }, raised.Revision);
        // Granting again after a revocation yields a new Read epoch rather than the one issued
        // first.
        var regranted = store.Save(revoked with { Shares = [share] }, revoked.Revision);

        Assert.Equal(start.Revision + 5, regranted.Revision);
        Assert.NotEqual(Guid.Empty, first.Read);
        Assert.Equal(first, renamed.Shares[0].AuthorizationEpochs![pin]);
        Assert.Equal(first.Read, raised.Shares[0].AuthorizationEpochs![pin].Read);
        Assert.NotEqual(first.Modify, raised.Shares[0].AuthorizationEpochs![pin].Modify);
        Assert.Empty(revoked.Shares[0].AuthorizationEpochs!);
        Assert.NotEqual(first.Read, regranted.Shares[0].AuthorizationEpochs![pin].Read);
        // The record used for authorization equals the one the last Save returned.
        Assert.Equal(regranted, store.ReadForAuthorization());
    }

    [Fact]
    public void AStaleRevisionIsRefusedAndNothingIsWritten()
    {
        var store = fixture.Store("Hôte", identity);
        var snapshot = store.Read();
        // This save raises the revision, so snapshot.Revision is stale afterwards.
        store.Save(snapshot with { Name = "Premier" }, snapshot.Revision);

        // The second writer still holds the old revision, so Save throws an IOException and the
        // first name stays on disk.
        Assert.Throws<IOException>(() => store.Save(snapshot with { Name = "Second" }, snapshot.Revision));
        Assert.Equal("Premier", store.Read().Name);
    }

    [Fact]
    public void AShareWithABlankNameIsRefusedAndNothingIsWritten()
    {
        var store = fixture.Store("Hôte", identity);
        var snapshot = store.Read();
        // The raw text is kept to show the refused save leaves the file byte for byte unchanged.
        var before = File.ReadAllText(store.FilePath);

        // A name of a single space counts as blank.
        Assert.Throws<ArgumentException>(() => store.Save(snapshot with { Shares = [new LocalShare(Guid.NewGuid(), " ", fixture.Root, [])] }, snapshot.Revision));
        Assert.Equal(before, File.ReadAllText(store.FilePath));
    }

    [Fact]
    public void ARenameKeepsTheAssociationEpochAndANewAddressRenewsIt()
    {
        var known = CoreFixture.Known("Pair", peer);
        var store = fixture.Store("Hôte", identity, known);
        // The association epoch is issued when the peer is first saved.
        var paired = store.Read().AssociationEpochs[known.Fingerprint];

        // The fingerprint is passed in lower case, while the stored one comes from
        // Convert.ToHexString in upper case, and it still matches.
        store.UpdateAuthenticatedPeerName(known.Fingerprint.ToLowerInvariant(), "Pair renommé");
        var renamed = store.Read();
        // Changing only the Host of the paired computer issues a new association epoch.
        var repaired = store.Save(renamed with { Computers = [known with { Host = "127.0.0.2" }] }, renamed.Revision);

        Assert.Equal("Pair renommé", renamed.Computers[0].Name);
        Assert.Equal(paired, renamed.AssociationEpochs[known.Fingerprint]);
        Assert.NotEqual(paired, repaired.AssociationEpochs[known.Fingerprint]);
    }

    [Fact]
    public void MembersOfOtherPartsSurviveASave()
    {
        var store = fixture.Store("Hôte", identity);
        // Members the store does not model are added straight into the JSON.
        var document = JsonNode.Parse(File.ReadAllText(store.FilePath))!.AsObject();
        document["DarkTheme"] = true;
        document["Startup"] = new JsonObject { ["Enabled"] = false };
        File.WriteAllText(store.FilePath, document.ToJsonString());

        var current = store.Read();
        // Changing Port forces a rewrite, which must carry the added members over.
        store.Save(current with { Port = 48800 }, current.Revision);

        var saved = JsonNode.Parse(File.ReadAllText(store.FilePath))!.AsObject();
        Assert.True(saved["DarkTheme"]!.GetValue<bool>());
        Assert.False(saved["Startup"]!["Enabled"]!.GetValue<bool>());
        // Installation reads these two PascalCase members from the same file.
        Assert.Equal(1, saved["SchemaVersion"]!.GetValue<int>());
        Assert.Equal(48800, saved["Port"]!.GetValue<int>());
    }

    [Fact]
    public void AnUnreadableFileDeniesAuthorizationButThrowsOnRead()
    {
        var store = fixture.Store("Hôte", identity);
        Assert.NotNull(store.ReadForAuthorization());

        // A SchemaVersion of 2 with most members missing makes the file unreadable to the store.
        File.WriteAllText(store.FilePath, "{\"SchemaVersion\": 2, \"Name\": \"Hôte\"}");

        // Authorization reads fail closed with null, while a plain Read reports the problem as
        // InvalidDataException.
        Assert.Null(store.ReadForAuthorization());
        Assert.Throws<InvalidDataException>(() => store.Read());
    }
}
