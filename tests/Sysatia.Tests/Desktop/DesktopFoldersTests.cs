/*
 * Checks DesktopFolders.Read, which merges the subfolders of a personal and a public desktop into
 * one list sorted by name, with a location label and full path for each. It also reports, by
 * label, a desktop that cannot be read. Each test works in its own temporary directory, which is
 * deleted on dispose.
 */
using Sysatia.Desktop;

namespace Sysatia.Tests.Desktop;

public sealed class DesktopFoldersTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("sysatia-desktop-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void BothDesktopsAreListedOnceByNameAndAnUnreadableOneIsNamed()
    {
        var personal = Directory.CreateDirectory(Path.Combine(root, "personnel")).FullName;
        var common = Directory.CreateDirectory(Path.Combine(root, "public")).FullName;
        Directory.CreateDirectory(Path.Combine(personal, "photos"));
        Directory.CreateDirectory(Path.Combine(personal, "Comptes"));
        Directory.CreateDirectory(Path.Combine(common, "Affiches"));
        File.WriteAllText(Path.Combine(common, "note.txt"), "");

        var read = DesktopFolders.Read(personal, common);

        // Only the three subfolders appear, in name order; note.txt is left out.
        Assert.Equal(["Affiches", "Comptes", "photos"], read.Folders.Select(f => f.Name));
        Assert.Equal("Bureau public", read.Folders[0].Location);
        Assert.Equal(Path.Combine(personal, "photos"), read.Folders[2].Path);
        Assert.Empty(read.UnavailableLocations);

        // The same desktop given twice is listed once, under the personal one; a blank one is skipped.
        Assert.All(DesktopFolders.Read(personal, personal).Folders, f => Assert.Equal("Bureau personnel", f.Location));
        // With a blank public path, only the personal desktop's two folders are listed. A public
        // path that does not exist is reported under its label.
        Assert.Equal(2, DesktopFolders.Read(personal, " ").Folders.Length);
        Assert.Equal(["Bureau public"], DesktopFolders.Read(personal, Path.Combine(root, "absent")).UnavailableLocations);
    }
}
