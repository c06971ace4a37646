/*
 * Checks StartupUpdateFlow, which lets one startup check lead to a single offer of an update.
 * Updates observed before TryBeginCheck are not kept, and only the first TryBeginCheck succeeds.
 * The newest observed update becomes Pending; TakeOffer hands it over once and then throws, and
 * later observations are ignored. EnterManualFlow clears a pending offer and stops a check from
 * beginning.
 */
using Sysatia.Desktop;
using Sysatia.Installation.Updates;

namespace Sysatia.Tests.Desktop;

public sealed class StartupUpdateFlowTests
{
    /// <summary>
    /// Builds a verified update whose manifest differs only by version, so offers are told apart by
    /// version alone.
    /// </summary>
    private static VerifiedUpdate Update(string version) => new(new UpdateCatalogueVerifier.Manifest(1, "stable", 1,
        DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(7), version, ["1.0.0.0"], "Sysatia.Install.exe", 1, new string('A', 64), ""),
        new Version(1, 0, 0, 0), new string('B', 64));

    [Fact]
    public void OnlyTheFirstCheckLeadsToOneOfferOfTheLatestUpdate()
    {
        var flow = new StartupUpdateFlow();
        flow.Observe(Update("1.0.0.1"));
        Assert.Null(flow.Pending);

        Assert.True(flow.TryBeginCheck());
        Assert.False(flow.TryBeginCheck());
        var newer = Update("1.0.0.2");
        flow.Observe(Update("1.0.0.1"));
        flow.Observe(newer);

        Assert.Same(newer, flow.TakeOffer());
        Assert.Null(flow.Pending);
        flow.Observe(Update("1.0.0.3"));
        Assert.Null(flow.Pending);
        Assert.Throws<InvalidOperationException>(() => flow.TakeOffer());
    }

    [Fact]
    public void OpeningTheUpdatesByHandEndsTheStartupOffer()
    {
        var flow = new StartupUpdateFlow();
        Assert.True(flow.TryBeginCheck());
        flow.Observe(Update("1.0.0.1"));

        flow.EnterManualFlow();

        Assert.Null(flow.Pending);
        flow.Observe(Update("1.0.0.2"));
        Assert.Null(flow.Pending);
        var manual = new StartupUpdateFlow();
        manual.EnterManualFlow();
        Assert.False(manual.TryBeginCheck());
    }
}
