/*
 * Builds a three-file release in memory, packs it into a zip, and extracts it into a temporary
 * root under versions/<version>. The tests then cover several rules. Files must verify against the
 * manifest's sizes and SHA-256 digests, and changed, extra or badly named entries are refused. A
 * refused archive leaves no folder. Removal deletes matching files but keeps changed and unknown
 * ones. An executable lease blocks writes. PayloadFixture also serves the journal, recovery and
 * history tests, which install through its Install helper.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

/// <summary>A laboratory release of three files, its payload.zip, and a temporary install root.</summary>
public abstract class PayloadFixture : IDisposable
{
    /// <summary>
    /// Each test instance gets its own fresh temporary directory, deleted recursively in Dispose.
    /// </summary>
    protected readonly string Root = Directory.CreateTempSubdirectory("sysatia-payload-").FullName;
    /// <summary>
    /// The accented entry is 8 characters but 9 bytes in UTF-8, and manifest sizes follow the byte
    /// count.
    /// </summary>
    protected static readonly Dictionary<string, byte[]> Contents = new()
    {
        ["app/Sysatia.exe"] = Encoding.UTF8.GetBytes("programme"),
        ["app/Sysatia.Shell.dll"] = Encoding.UTF8.GetBytes("extension"),
        ["identity.msix"] = Encoding.UTF8.GetBytes("identité"),
    };

    /// <summary>
    /// Each PayloadFile takes its size and uppercase hex SHA-256 from the bytes themselves, so the
    /// manifest matches whichever contents it was built from.
    /// </summary>
    protected static PayloadManifest Manifest(string version = "1.2.0.0", Dictionary<string, byte[]>? contents = null) =>
        new(1, version, ReleaseIdentity.PackageName, ReleaseIdentity.LaboratoryPublisher, ReleaseIdentity.LaboratoryFamily, true, "",
            (contents ?? Contents).Select(pair => new PayloadFile(pair.Key, pair.Value.Length, Convert.ToHexString(SHA256.HashData(pair.Value)))).ToArray())
        { MachineSHA256 = new string('A', 64) };

    protected static MemoryStream Archive(Dictionary<string, byte[]> contents)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the memory stream alive after the archive is disposed, which is when the
        // zip's central directory gets written. Only then is the position rewound for reading.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, bytes) in contents)
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(bytes);
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// For the default manifest this is Root/versions/1.2.0.0.
    /// </summary>
    protected string Version(PayloadManifest manifest) => Path.Combine(Root, "versions", manifest.Version);

    protected async Task<string> Install(PayloadManifest manifest)
    {
        // Always packs the default Contents, whatever manifest is passed; the manifest only
        // chooses the version folder and the expected digests.
        using var archive = Archive(Contents);
        await InstallPayload.Extract(archive, manifest, Version(manifest), null);
        return Version(manifest);
    }

    public void Dispose() => Directory.Delete(Root, true);
}

public sealed class PayloadTests : PayloadFixture
{
    [Fact]
    public async Task ExtractedPayloadVerifiesAndATamperedFileIsRefused()
    {
        var manifest = Manifest();
        var target = await Install(manifest);
        // The second verification test uses a registration with the same name and version but a
        // different final publisher-id segment, and that one is refused.
        var registration = new PackageRegistration("Sysatia.Desktop_1.2.0.0_x64__xpa1j3kvf18x6", "1.2.0.0");
        await InstalledPayload.Verify(manifest, target, registration);

        // Overwrites one installed file, so its size and digest no longer match the manifest.
        await File.WriteAllTextAsync(Path.Combine(target, "app", "Sysatia.exe"), "autre programme");
        await Assert.ThrowsAsync<IOException>(() => InstalledPayload.Verify(manifest, target, registration));
    }

    [Fact]
    public async Task VerificationRefusesAnUnknownFileAndAnotherIdentity()
    {
        var manifest = Manifest();
        var target = await Install(manifest);
        var product = new PackageRegistration("Sysatia.Desktop_1.2.0.0_x64__tr8tyty5r1v8p", "1.2.0.0");
        await Assert.ThrowsAsync<IOException>(() => InstalledPayload.Verify(manifest, target, product));

        // One file absent from the manifest is enough to fail file verification.
        await File.WriteAllTextAsync(Path.Combine(target, "app", "version.dll"), "ajout");
        await Assert.ThrowsAsync<IOException>(() => InstalledPayload.VerifyFiles(manifest, target));
    }

    [Fact]
    public async Task ExtractRefusesAnArchiveThatDiffersFromTheManifestAndLeavesNothing()
    {
        var manifest = Manifest();
        // The archive carries one entry more than the manifest lists.
        var extra = new Dictionary<string, byte[]>(Contents) { ["app/version.dll"] = [1] };
        using (var archive = Archive(extra))
            await Assert.ThrowsAsync<InvalidDataException>(() => InstallPayload.Extract(archive, manifest, Version(manifest), null));
        // One character changes, and the byte length drops from 9 to 8.
        var changed = new Dictionary<string, byte[]>(Contents) { ["identity.msix"] = Encoding.UTF8.GetBytes("identitf") };
        using (var archive = Archive(changed))
            await Assert.ThrowsAsync<InvalidDataException>(() => InstallPayload.Extract(archive, manifest, Version(manifest), null));
        // Neither refused extraction leaves a version folder behind.
        Assert.False(Directory.Exists(Version(manifest)));
    }

    [Theory]
    [InlineData("../Sysatia.exe")]
    [InlineData("app/con.txt")]
    [InlineData("app\\Sysatia.exe")]
    [InlineData("payload.json")]
    [InlineData("app")]
    public void ValidateRefusesUnsafeOrAmbiguousNames(string name)
    {
        // Each name is added to an otherwise valid manifest. The names are a parent-directory
        // escape, a reserved device name, a backslash separator, payload.json, and "app", which is
        // already a directory of other entries.
        var manifest = Manifest(contents: new(Contents) { [name] = [1] });
        Assert.Throws<InvalidDataException>(() => InstallPayload.Validate(manifest));
    }

    [Fact]
    public async Task RemovalDeletesTheReleaseAndRetainsChangedAndUnknownFiles()
    {
        var manifest = Manifest();
        var target = await Install(manifest);
        // payload.json is not in the manifest, so removal treats it as unknown unless it is
        // declared as extra metadata.
        await File.WriteAllTextAsync(Path.Combine(target, "payload.json"), "{}");
        // Declares the 2-byte "{}" file with its digest, so it matches what was written.
        var metadata = new PayloadFile("payload.json", 2, Convert.ToHexString(SHA256.HashData("{}"u8)));
        // With the extra file declared, every file matches and the whole version folder is
        // deleted.
        var removed = await PayloadRemoval.Remove(Root, manifest, [metadata]);
        Assert.Empty(removed.Retained);
        Assert.False(Directory.Exists(target));

        target = await Install(manifest);
        await File.WriteAllTextAsync(Path.Combine(target, "identity.msix"), "changée");
        await File.WriteAllTextAsync(Path.Combine(target, "app", "notes.txt"), "à garder");
        // With no extra metadata, the changed identity.msix and the new notes.txt are retained
        // while the unchanged Sysatia.exe is deleted.
        var result = await PayloadRemoval.Remove(Root, manifest, []);
        Assert.Equal(2, result.Retained.Length);
        Assert.True(File.Exists(Path.Combine(target, "identity.msix")));
        Assert.True(File.Exists(Path.Combine(target, "app", "notes.txt")));
        Assert.False(File.Exists(Path.Combine(target, "app", "Sysatia.exe")));
    }

    [Fact]
    public async Task KnownFileRemovalKeepsChangedFilesAndEmptyDirectoryRemovalKeepsContent()
    {
        var file = Path.Combine(Root, "Uninstall.exe");
        await File.WriteAllTextAsync(file, "original");
        // The record describes the original 8 bytes; rewriting the file afterwards makes it
        // mismatch, so removal refuses and the file stays.
        var expected = new PayloadFile("Uninstall.exe", 8, Convert.ToHexString(SHA256.HashData("original"u8)));
        await File.WriteAllTextAsync(file, "remplacé");
        await Assert.ThrowsAsync<IOException>(() => PayloadRemoval.RemoveKnownFile(file, expected));
        Assert.True(File.Exists(file));

        // Root still holds Uninstall.exe, so the empty-directory removal fails with Win32 error
        // 145, directory not empty, instead of deleting content.
        var error = Assert.Throws<Win32Exception>(() => PayloadRemoval.RemoveEmptyDirectory(Root));
        Assert.Equal(145, error.NativeErrorCode);
        // A known file that is already absent is not an error.
        await PayloadRemoval.RemoveKnownFile(Path.Combine(Root, "absent.exe"), expected);
    }

    [Fact]
    public async Task LeaseKeepsAFileFromBeingRewritten()
    {
        var file = Path.Combine(Root, "helper.exe");
        await File.WriteAllTextAsync(file, "auxiliaire");
        // While the lease is held, opening the file for writing throws; once it is disposed the
        // same open succeeds.
        using (new ExecutableLease(file))
            Assert.Throws<IOException>(() => File.OpenWrite(file).Dispose());
        File.OpenWrite(file).Dispose();
    }
}
