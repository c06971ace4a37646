/*
 * Checks ComputerLabels, which adds an installation prefix to a computer's name only when its name
 * collides with another's. Salon and "salon " differ only by case and a trailing space, yet they
 * collide; their fingerprints first differ at the tenth character, so ten uppercased characters
 * tell them apart. Bureau shares that prefix but not the name, so it stays plain.
 */
using Sysatia.Core;
using Sysatia.Desktop;

namespace Sysatia.Tests.Desktop;

public sealed class ComputerLabelsTests
{
    private static KnownComputer Computer(string name, string fingerprint) => new(name, "127.0.0.1", 1, fingerprint);

    [Fact]
    public void SameNamedComputersAreToldApartByTheShortestDistinctPrefix()
    {
        var salon = Computer("Salon", "ab12cd34ef" + new string('0', 54));
        var twin = Computer("salon ", "AB12CD34EE" + new string('1', 54));
        var bureau = Computer("Bureau", "ab12cd34ef" + new string('0', 6) + new string('2', 48));
        var labels = new ComputerLabels([salon, twin, bureau]);

        Assert.Equal("Salon · installation AB12CD34EF", labels.For(salon));
        Assert.Equal("salon · installation AB12CD34EE", labels.For(twin));
        Assert.Equal("Bureau", labels.For(bureau));
        // Recipients show sixteen characters of identity, all of it when sixteen are shared.
        Assert.Equal("Salon\nID " + salon.Fingerprint.ToUpperInvariant(), labels.ForRecipient(salon));
        Assert.Equal("salon\nID AB12CD34EE111111", labels.ForRecipient(twin));
        var stranger = Computer("Cuisine", new string('c', 64));
        Assert.Equal("Cuisine", labels.For(stranger));
        // A computer missing from the constructor's list keeps its own name in For, but a
        // fingerprint lookup gives the generic PC; the lookup ignores case.
        Assert.Equal("PC", labels.ForFingerprint(stranger.Fingerprint));
        Assert.Equal("Bureau", labels.ForFingerprint(bureau.Fingerprint.ToUpperInvariant()));
    }
}
