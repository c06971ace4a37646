/*
 * Checks that marking the tour as seen for a settings path is remembered across calls without
 * creating the settings file itself, working inside a temporary folder.
 */
using Sysatia.Desktop;

namespace Sysatia.Tests.Desktop;

public sealed class TourProgressTests
{
    [Fact]
    public void TheSeenTourIsKeptBesideTheSettingsNotInThem()
    {
        var root = Directory.CreateTempSubdirectory("sysatia-tour-").FullName;
        try
        {
            var settings = Path.Combine(root, "settings.json");
            Assert.False(TourProgress.WasSeen(settings));

            TourProgress.MarkSeen(settings);

            Assert.True(TourProgress.WasSeen(settings));
            Assert.False(File.Exists(settings));
        }
        finally { Directory.Delete(root, true); }
    }
}
