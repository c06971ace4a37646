/*
 * Checks DesktopRelease, which reads the release file in a program folder and turns it into a
 * version label. A label appears only for schema 1, a four-part version and an explicit
 * LaboratoryOnly value. Every other case, including text that is not JSON, a missing file or an
 * oversized file, yields the Unavailable label.
 */
using Sysatia.Desktop;

namespace Sysatia.Tests.Desktop;

public sealed class DesktopReleaseTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("sysatia-release-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The refused cases are schema 2, a two-part version, a fourth part of 70000, an absent
    /// LaboratoryOnly and text that is not JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"SchemaVersion":1,"Version":"2.1.0.7","LaboratoryOnly":true}""", "Version 2.1.0.7 · laboratoire")]
    [InlineData("""{"SchemaVersion":2,"Version":"2.1.0.7","LaboratoryOnly":false}""", DesktopRelease.Unavailable)]
    [InlineData("""{"SchemaVersion":1,"Version":"2.1","LaboratoryOnly":false}""", DesktopRelease.Unavailable)]
    [InlineData("""{"SchemaVersion":1,"Version":"2.1.0.70000","LaboratoryOnly":false}""", DesktopRelease.Unavailable)]
    [InlineData("""{"SchemaVersion":1,"Version":"2.1.0.7"}""", DesktopRelease.Unavailable)]
    [InlineData("{ pas du JSON", DesktopRelease.Unavailable)]
    public void OnlyACompleteFourPartReleaseIsShown(string content, string label)
    {
        File.WriteAllText(Path.Combine(root, DesktopRelease.FileName), content);

        Assert.Equal(label, DesktopRelease.ReadLabel(root));
    }

    [Fact]
    public void AMissingOrOversizedFileReadsAsUnavailable()
    {
        Assert.Null(DesktopRelease.ReadVersion(root));
        // The 4096 trailing spaces keep the JSON valid, so only the file's size can make it read
        // as unavailable.
        File.WriteAllText(Path.Combine(root, DesktopRelease.FileName),
            """{"SchemaVersion":1,"Version":"2.1.0.7","LaboratoryOnly":false}""" + new string(' ', 4096));

        Assert.Equal(DesktopRelease.Unavailable, DesktopRelease.ReadLabel(root));
    }
}
