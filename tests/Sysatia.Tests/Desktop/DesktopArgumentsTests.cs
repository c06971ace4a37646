/*
 * Checks that NormalizeFolder trims spaces and quotes, resolves the x\.. detour and drops the
 * trailing separator, so ValidateNewRoot accepts the result. A drive root comes back unchanged.
 */
using Sysatia.Core;
using Sysatia.Desktop;

namespace Sysatia.Tests.Desktop;

public sealed class DesktopArgumentsTests
{
    [Fact]
    public void AFolderFromTheCommandLineIsMadeCanonicalBeforeItIsValidated()
    {
        var root = Directory.CreateTempSubdirectory("sysatia-arguments-").FullName;
        try
        {
            var photos = Directory.CreateDirectory(Path.Combine(root, "Photos")).FullName;
            // Spaces, quotes, a dot-dot segment and a trailing separator are all present here and
            // must all be removed for the result to equal the created Photos path.
            var given = $"  \"{root}{Path.DirectorySeparatorChar}x{Path.DirectorySeparatorChar}..{Path.DirectorySeparatorChar}Photos{Path.DirectorySeparatorChar}\"  ";

            var folder = DesktopArguments.NormalizeFolder(given);

            Assert.Equal(photos, folder);
            ConfigurationStore.ValidateNewRoot(folder);
            Assert.Equal(Path.GetPathRoot(root), DesktopArguments.NormalizeFolder(Path.GetPathRoot(root)!));
            // A relative name stays as given, and validation refuses it.
            Assert.Equal("Photos", DesktopArguments.NormalizeFolder("\"Photos\""));
            Assert.Throws<ArgumentException>(() => ConfigurationStore.ValidateNewRoot("Photos"));
        }
        finally { Directory.Delete(root, true); }
    }
}
