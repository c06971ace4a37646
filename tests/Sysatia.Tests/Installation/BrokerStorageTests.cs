/*
 * Builds a broker package by hand in the fixture's Root: the helper is cut into MaxChunk pieces,
 * each deflated into helpers.blocks and described in helpers.index.json, and a descriptor ties
 * that index to a release manifest. Reading the package and preparing helper 0 must rebuild the
 * exact bytes, and one flipped bit in the stored blocks must make Prepare fail without leaving any
 * helper file.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

/// <summary>A broker package as the installer reads it: its descriptor, helpers.index.json and helpers.blocks.</summary>
public sealed class BrokerStorageTests : PayloadFixture
{
    [Fact]
    public async Task PackageRebuildsItsHelperFromTheStoredBlocksAndRefusesAChangedBlock()
    {
        // MaxChunk + 100 bytes split into two chunks: one full, one of 100 bytes.
        var helper = RandomNumberGenerator.GetBytes(BrokerStorage.MaxChunk + 100);
        var hash = Convert.ToHexString(SHA256.HashData(helper));
        using var data = new MemoryStream();
        var blocks = new List<BrokerStorageBlock>();
        foreach (var chunk in helper.Chunk(BrokerStorage.MaxChunk))
        {
            var offset = data.Length;
            // Each chunk is its own deflate stream appended to data; disposing it flushes the
            // output before Length is read, and offset, compressed length, plain length and
            // SHA-256 form the block entry.
            using (var deflate = new DeflateStream(data, CompressionLevel.Optimal, leaveOpen: true)) deflate.Write(chunk);
            blocks.Add(new(offset, (int)(data.Length - offset), chunk.Length, Convert.ToHexString(SHA256.HashData(chunk))));
        }
        // One helper made of block 0 then block 1.
        var index = JsonSerializer.SerializeToUtf8Bytes(new BrokerStorageIndex(1, [.. blocks], [new([0, 1])]));
        await File.WriteAllBytesAsync(Path.Combine(Root, "helpers.index.json"), index);
        await File.WriteAllBytesAsync(Path.Combine(Root, "helpers.blocks"), data.ToArray());
        var release = Manifest() with
        {
            LaboratoryOnly = false, Publisher = ReleaseIdentity.ProductPublisher, PackageFamilyName = ReleaseIdentity.ProductFamily,
            CertificateThumbprint = new string('B', 40), MachineSHA256 = hash, MachineNetworkProtocol = 3, MachinePayloadProtocol = 1
        };
        // The descriptor records the helper's length and hash, and Storage the index length and
        // hash plus the size of the blocks file.
        var descriptor = new InstallationBrokerDescriptor(2, release.Version, new string('C', 64), [new(release.Version, helper.Length, hash)])
        {
            Storage = new(1, index.Length, Convert.ToHexString(SHA256.HashData(index)), data.Length)
        };

        using var embedded = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(descriptor));
        var package = InstallationBrokerPackage.Read(embedded, Root, release, null, []);
        Assert.Equal(package.HelperPath(0), package.ResolveHelper(release));
        using (var storage = new BrokerStorage(package.DirectoryPath, package.Storage!, package.StoredHelpers))
        using (var rebuilt = await storage.Prepare(0))
            Assert.Equal(helper, File.ReadAllBytes(rebuilt.Path));

        File.Delete(package.HelperPath(0));
        var changed = data.ToArray();
        // Flips one bit inside the compressed data, which the block hashes must catch.
        changed[1000] ^= 1;
        await File.WriteAllBytesAsync(Path.Combine(Root, "helpers.blocks"), changed);
        using (var storage = new BrokerStorage(package.DirectoryPath, package.Storage!, package.StoredHelpers))
            await Assert.ThrowsAsync<InvalidDataException>(() => storage.Prepare(0));
        // The failed rebuild leaves no helper-* file.
        Assert.Empty(Directory.GetFiles(Root, "helper-*"));
    }
}
