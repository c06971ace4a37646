using Sysatia.Desktop;

namespace Sysatia.Tests.Desktop;

/// <summary>NoticeDirectory and NoticeNames, which NoticesWindow lists the licences with.</summary>
public sealed class NoticeTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("sysatia-notices-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void TheVersionedProgramReadsItsAccountsNoticesAndAnyOtherItsSibling()
    {
        var programFiles = Path.Combine(root, "Program Files");
        var local = Path.Combine(root, "Local");
        var active = Directory.CreateDirectory(Path.Combine(programFiles, "Frérèche", "versions", "1.2.3.4", "app")).FullName;
        File.WriteAllText(Path.Combine(active, DesktopRelease.FileName), """{"SchemaVersion":1,"Version":"1.2.3.4","LaboratoryOnly":false}""");
        var elsewhere = Directory.CreateDirectory(Path.Combine(root, "build", "app")).FullName;

        // The installed folder is not named Sysatia, yet the result lands under Programs\Sysatia;
        // the trailing separator on active does not change the result.
        Assert.Equal(Path.Combine(local, "Programs", "Sysatia", "versions", "1.2.3.4", "notices"),
            NoticeDirectory.Resolve(active + Path.DirectorySeparatorChar, local, programFiles));
        Assert.Equal(Path.Combine(root, "build", "notices"), NoticeDirectory.Resolve(elsewhere, local, programFiles));
    }

    [Fact]
    public void TheShippedLicencesHaveTheirTitles()
    {
        var titles = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Desktop", "licenses"))
            .Select(path => NoticeNames.ForFile(Path.GetFileName(path))).ToArray();

        Assert.Contains("Présentation de tous les composants", titles);
        Assert.Contains("Dokany — licence LGPL, bibliothèque et pilote", titles);
        Assert.Contains("GNU GPL — texte complémentaire à la LGPL", titles);
        Assert.Contains("DokanNet — liaison avec le lecteur de fichiers", titles);
        Assert.Equal("LLVM — libunwind", NoticeNames.ForFile("LLVM-libunwind.txt"));
        Assert.Equal("Autre composant — Tmds.LibC-MIT", NoticeNames.ForFile("Tmds.LibC-MIT.txt"));
    }
}
