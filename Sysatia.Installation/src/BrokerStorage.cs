/*
 * Checks a packed store of helper executables and rebuilds single helpers from it on demand. The
 * constructor validates the descriptor and the helper catalog. It then checks the index file's
 * length and SHA-256, deserializes the index, checks that the blocks tile the data file and that
 * each recipe adds up to its helper's length, and finally opens the data file. Prepare returns a
 * verified existing executable, or inflates the helper's blocks in recipe order into a uniquely
 * named partial file, checks every block and the whole result, moves it into place and verifies it
 * again. Both file leases stay open until Dispose.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sysatia.Installation;

/// <summary>Description du stockage compacté des auxiliaires.</summary>
public sealed record BrokerStorageDescriptor(int Format, long IndexLength, string IndexSHA256, long DataLength);

/// <summary>
/// Offset and StoredLength locate the deflated bytes in the data file, while Length and SHA256
/// describe the inflated content.
/// </summary>
internal sealed record BrokerStorageBlock(long Offset, int StoredLength, int Length, string SHA256);
/// <summary>
/// Holds indexes into the index's block array, in output order; one block may serve several helpers
/// or repeat within a recipe.
/// </summary>
internal sealed record BrokerStorageRecipe(int[] Blocks);
internal sealed record BrokerStorageIndex(int Format, BrokerStorageBlock[] Blocks, BrokerStorageRecipe[] Helpers);

internal sealed class BrokerStorage : IDisposable
{
    internal const int MaxChunk = 256 * 1024;
    /// <summary>
    /// A stored block may be up to twice its inflated limit, so 256 KiB of content may occupy up to
    /// 512 KiB on disk.
    /// </summary>
    internal const int MaxStoredChunk = MaxChunk * 2;
    internal const int MaxIndex = 16 * 1024 * 1024, MaxBlocks = 65536;
    internal const long MaxHelper = 512L * 1024 * 1024, MaxData = 16L * 1024 * 1024 * 1024;
    private readonly ExecutableLease indexLease, dataLease;
    private readonly BrokerStorageIndex index;
    private readonly InstallationBrokerHelper[] helpers;
    private readonly string directory;

    internal static void ValidateDescriptor(BrokerStorageDescriptor storage)
    {
        if (storage.Format != 1 || storage.IndexLength is < 1 or > MaxIndex ||
            !Hash(storage.IndexSHA256) || storage.DataLength is < 1 or > MaxData)
        {
            throw new InvalidDataException("Le stockage des auxiliaires est invalide.");
        }
    }

    internal static bool Hash(string value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    internal BrokerStorage(string directory, BrokerStorageDescriptor storage, IReadOnlyList<InstallationBrokerHelper> helpers, string? outputDirectory = null)
    {
        ValidateDescriptor(storage);
        // Output goes to outputDirectory when it is given, but the index and data files are still
        // opened from the directory argument.
        this.directory = Path.GetFullPath(outputDirectory ?? directory);
        this.helpers = [.. helpers];
        // Between 1 and 32 helpers, each 1 byte to 512 MiB long with a 64-digit hex SHA-256.
        if (helpers.Count is < 1 or > 32 || helpers.Any(h =>
            h.Length is < 1 or > MaxHelper || !Hash(h.SHA256)))
        {
            throw new InvalidDataException("Catalogue d'auxiliaires hors limites.");
        }
        indexLease = new(Path.Combine(directory, "helpers.index.json"));
        try
        {
            // The length is compared before hashing, so a file of the wrong size is rejected
            // without reading all of it.
            if (indexLease.Stream.Length != storage.IndexLength)
            {
                throw new InvalidDataException("Index d'auxiliaires incomplet.");
            }
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Security.Cryptography.SHA256.HashData(indexLease.Stream),
                    Convert.FromHexString(storage.IndexSHA256)))
            {
                throw new InvalidDataException("Index d'auxiliaires altéré.");
            }
            // Hashing read the stream to its end, so it is rewound before deserializing.
            indexLease.Stream.Position = 0;
            // Unknown JSON members are rejected, and a literal null document is reported as a
            // missing index.
            index = JsonSerializer.Deserialize<BrokerStorageIndex>(indexLease.Stream, new JsonSerializerOptions
            {
                MaxDepth = 8,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
            }) ?? throw new InvalidDataException("Index absent.");
            // Runs only after the index and helpers fields are assigned, because it reads both.
            ValidateIndex(storage.DataLength);
            dataLease = new(Path.Combine(directory, "helpers.blocks"));
            // The inner catch releases the data lease and the outer catch releases the index
            // lease, so a failed constructor leaves no file open.
            try
            {
                if (dataLease.Stream.Length != storage.DataLength)
                {
                    throw new InvalidDataException("Blocs d'auxiliaires incomplets.");
                }
            }
            catch
            {
                dataLease.Dispose();
                throw;
            }
        }
        catch
        {
            indexLease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// For example, stored lengths 100 and 50 require offsets 0 and 100 and a DataLength of exactly
    /// 150.
    /// </summary>
    private void ValidateIndex(long dataLength)
    {
        if (index.Format != 1 || index.Blocks is not { Length: >= 1 and <= MaxBlocks } blocks ||
            index.Helpers?.Length != helpers.Length)
        {
            throw new InvalidDataException("Structure de stockage invalide.");
        }
        long offset = 0;
        var sums = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var block in blocks)
        {
            // Hashes are compared without regard to case, so no two blocks may hold the same
            // content.
            if (block is null || block.Offset != offset || block.StoredLength is < 1 or > MaxStoredChunk ||
                block.Length is < 1 or > MaxChunk || !Hash(block.SHA256) || !sums.Add(block.SHA256) ||
                block.StoredLength > dataLength - offset)
            {
                throw new InvalidDataException("Bloc d'auxiliaire invalide.");
            }
            offset += block.StoredLength;
        }
        if (offset != dataLength)
        {
            throw new InvalidDataException("Étendue de stockage invalide.");
        }
        // Tracks which blocks at least one recipe references, so stray blocks in the data file are
        // rejected.
        var used = new bool[blocks.Length];
        for (int i = 0; i < helpers.Length; i++)
        {
            var recipe = index.Helpers[i];
            long sum = 0;
            if (recipe?.Blocks is not { Length: >= 1 and <= 32768 })
            {
                throw new InvalidDataException("Recette d'auxiliaire invalide.");
            }
            foreach (int reference in recipe.Blocks)
            {
                if (reference < 0 || reference >= blocks.Length)
                {
                    throw new InvalidDataException("Référence de bloc inconnue.");
                }
                used[reference] = true;
                sum += blocks[reference].Length;
                // Stops at the first overshoot, so block lengths of 262144 and 262144 for a
                // 300000-byte helper fail after the second block.
                if (sum > helpers[i].Length)
                {
                    throw new InvalidDataException("Auxiliaire reconstruit trop grand.");
                }
            }
            if (sum != helpers[i].Length)
            {
                throw new InvalidDataException("Auxiliaire reconstruit incomplet.");
            }
        }
        if (used.Contains(false))
        {
            throw new InvalidDataException("Bloc sans auxiliaire associé.");
        }
    }

    /// <summary>
    /// A target file that already exists is only verified, not rebuilt.
    /// </summary>
    internal async Task<ExecutableLease> Prepare(int helper, CancellationToken cancellation = default)
    {
        if (helper < 0 || helper >= helpers.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(helper));
        }
        string target = Path.Combine(directory, $"helper-{helper}.exe");
        if (File.Exists(target))
        {
            return await Verify(target, helpers[helper], cancellation);
        }
        using (ExecutableLease.ProtectDirectory(directory))
        {
            // A GUID in N format gives each attempt its own partial file, and CreateNew fails
            // instead of reusing a file that is already there.
            string partial = Path.Combine(directory, $"helper-{helper}.{Guid.NewGuid():N}.partial");
            bool created = false, published = false;
            try
            {
                using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024))
                using (var digest = System.Security.Cryptography.IncrementalHash.CreateHash(
                    System.Security.Cryptography.HashAlgorithmName.SHA256))
                {
                    // Set only after the file was created, so cleanup never deletes a partial file
                    // that this call did not create.
                    created = true;
                    foreach (int entry in index.Helpers![helper].Blocks!)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        var block = index.Blocks![entry];
                        // The position is set for every block because recipes may list blocks out
                        // of order or more than once.
                        dataLease.Stream.Position = block.Offset;
                        byte[] encoded = new byte[block.StoredLength];
                        await dataLease.Stream.ReadExactlyAsync(encoded, cancellation);
                        using var input = new MemoryStream(encoded, false);
                        using var decoder = new System.IO.Compression.DeflateStream(input,
                            System.IO.Compression.CompressionMode.Decompress);
                        byte[] content = new byte[block.Length];
                        // Throws when a block inflates to fewer bytes than Length, and the
                        // ReadByte check below rejects one that inflates to more.
                        await decoder.ReadExactlyAsync(content, cancellation);
                        if (decoder.ReadByte() != -1 || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                                System.Security.Cryptography.SHA256.HashData(content),
                                Convert.FromHexString(block.SHA256)))
                        {
                            throw new InvalidDataException("Bloc d'auxiliaire altéré.");
                        }
                        // The per-block checks pass, but the appended content is hashed again as a
                        // whole against the catalog entry.
                        digest.AppendData(content);
                        await output.WriteAsync(content, cancellation);
                    }
                    if (output.Length != helpers[helper].Length ||
                        !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                            digest.GetHashAndReset(), Convert.FromHexString(helpers[helper].SHA256)))
                    {
                        throw new InvalidDataException("L'auxiliaire reconstruit ne correspond pas à cette fabrication.");
                    }
                    // Flushes to disk before the file is renamed into place.
                    output.Flush(true);
                }
                cancellation.ThrowIfCancellationRequested();
                // Without overwrite, the move throws if the target appeared in the meantime, and
                // the catch below removes the partial file.
                File.Move(partial, target);
                published = true;
                return await Verify(target, helpers[helper], cancellation);
            }
            catch (Exception ex)
            {
                if (created && !published)
                {
                    // A failed delete is recorded in the original exception's Data, so the first
                    // error is still the one rethrown.
                    try { File.Delete(partial); }
                    catch (Exception cleanup) { ex.Data["BrokerPartialCleanupError"] = cleanup.Message; }
                }
                throw;
            }
        }
    }

    /// <summary>
    /// BrokerLaunch.Verify checks the hash and this method checks the size; if the size is wrong,
    /// the lease is disposed before throwing, so callers only receive a lease that passed both
    /// checks.
    /// </summary>
    internal static async Task<ExecutableLease> Verify(string path, InstallationBrokerHelper helper, CancellationToken cancellation)
    {
        var lease = await BrokerLaunch.Verify(path, helper.SHA256, cancellation);
        if (lease.Stream.Length != helper.Length)
        {
            lease.Dispose();
            throw new InvalidDataException("Taille d'auxiliaire inattendue.");
        }
        return lease;
    }

    /// <summary>
    /// Closes both leases, after which Prepare can no longer read blocks.
    /// </summary>
    public void Dispose()
    {
        dataLease.Dispose();
        indexLease.Dispose();
    }
}
