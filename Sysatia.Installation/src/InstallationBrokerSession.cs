/*
 * Runs privileged machine operations for an installation package through one lazily launched
 * broker process, and keeps verified helper files open while that broker may use them. Runs,
 * preparation, direct historical removals and disposal each take a single-slot gate, so they never
 * overlap. A run selects the helper index from the hash, prepares stored or retained copies, and
 * re-verifies the local helper. It then starts the broker once and reuses it. Execute wraps a
 * whole transaction and disposes the session afterwards, turning a failed broker close into a
 * warning or into exception data. CleanupRetained works only once that disposal has confirmed the
 * close.
 */
using System.IO;
using Sysatia.Installation;

namespace Sysatia.Installation;

internal sealed class InstallationBrokerSession(
    InstallationBrokerPackage package,
    Func<Task<IInstallationBrokerProcess>>? launch = null) : IAsyncDisposable
{
    private readonly InstallationBrokerPackage package = package;
    /// <summary>
    /// Serializes work on the session; code already holding it calls the private Prepare rather
    /// than PreparePredecessor, because this semaphore is not reentrant.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Without an injected launcher, the broker is started from the package's broker path and
    /// SHA256 and wrapped in ProductProcess.
    /// </summary>
    private readonly Func<Task<IInstallationBrokerProcess>> launch = launch ?? (async () =>
        new ProductProcess(await BrokerLaunch.Start(package.BrokerPath, package.SHA256, 2)));
    /// <summary>
    /// Leases on verified or prepared helper copies, kept open until ReleaseCopies disposes them.
    /// </summary>
    private readonly List<ExecutableLease> copies = [];
    /// <summary>
    /// Indices already prepared, so each helper is copied at most once until ReleaseCopies clears
    /// the set.
    /// </summary>
    private readonly HashSet<uint> prepared = [];
    private BrokerStorage? storage;
    private RetainedBrokerHelpers? retained;
    /// <summary>
    /// Created once and never reset, so a faulted or canceled start is rethrown by later runs
    /// rather than retried.
    /// </summary>
    private Task<IInstallationBrokerProcess>? started;
    private bool disposed;
    /// <summary>
    /// Set only when the broker never started or its process was disposed without error;
    /// CleanupRetained requires it.
    /// </summary>
    private bool closeConfirmed;

    internal Task<MachineResult> Run(
        string helper,
        string hash,
        MachineOperation operation,
        bool consent,
        int? port,
        bool laboratory) => RunCore(helper, hash, operation, consent, port, laboratory);

    internal void BindTransaction(string root, string transactionId)
    {
        // Only packages with retained predecessors need a transaction reserve; it must be bound
        // once, before the broker starts and before disposal.
        if (!package.RetainedPredecessors)
        {
            return;
        }
        if (retained is not null || started is not null || disposed)
        {
            throw new InvalidOperationException("Transaction du lanceur déjà liée.");
        }
        retained = new RetainedBrokerHelpers(root, transactionId, package.DirectoryPath, package.Helpers);
    }

    internal async Task PreparePredecessor(PayloadManifest previous)
    {
        if (!package.RetainedPredecessors || previous is null)
        {
            return;
        }
        package.ResolveHelper(previous);
        await gate.WaitAsync();
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            await Prepare(package.Select(previous.MachineSHA256));
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Callers must hold the gate; the method does nothing without package storage or for an index
    /// already prepared.
    /// </summary>
    private async Task Prepare(uint index)
    {
        if (package.Storage is null || prepared.Contains(index)) return;
        // With retained predecessors, index 0 still comes from package storage and higher indices
        // come from the reserve that BindTransaction created.
        if (package.RetainedPredecessors && index > 0)
        {
            if (retained is null) throw new InvalidOperationException("Réserve de transaction absente.");
            // The checked cast throws OverflowException for an index above int.MaxValue instead of
            // wrapping to a negative index.
            copies.Add(await retained.Prepare(checked((int)index)));
        }
        else
        {
            storage ??= new BrokerStorage(package.DirectoryPath, package.Storage, package.StoredHelpers);
            copies.Add(await storage.Prepare(checked((int)index)));
        }
        // Marked only after the lease is added, so a failed preparation is attempted again on the
        // next call.
        prepared.Add(index);
    }

    internal async Task CleanupRetained()
    {
        if (retained is null) return;
        // A failed start or a failed broker close leaves closeConfirmed false, so the reserve
        // cannot be cleaned after either.
        if (!disposed || !closeConfirmed)
        {
            throw new InvalidOperationException("La fermeture du lanceur doit être confirmée avant le nettoyage de sa réserve.");
        }
        await retained.Cleanup();
    }

    internal Task<MachineResult> RemoveOptional(
        string helper, string hash, MachineOperation operation, string request)
    {
        // Optional removals and the dependency upgrade both pass the request with removal consent
        // set, and never pass consent, a port or laboratory mode.
        if (operation is not (MachineOperation.RemoveCertificate or MachineOperation.RemoveDokany))
        {
            throw new ArgumentException("Opération de retrait facultatif attendue.", nameof(operation));
        }
        return RunCore(helper, hash, operation, false, null, false, request, true);
    }

    internal Task<MachineResult> UpgradeDependency(
        string helper, string hash, MachineOperation operation, string request)
    {
        if (operation != MachineOperation.UpgradeDokany)
        {
            throw new ArgumentException("Mise à niveau Dokany attendue.", nameof(operation));
        }
        return RunCore(helper, hash, operation, false, null, false, request, true);
    }

    private async Task<MachineResult> RunCore(
        string helper,
        string hash,
        MachineOperation operation,
        bool consent,
        int? port,
        bool laboratory,
        string? removalRequest = null,
        bool removalConsent = false)
    {
        await gate.WaitAsync();
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // An unknown hash fails here, before any preparation or launch.
            var index = package.Select(hash);
            if (operation == MachineOperation.Prepare && laboratory)
                throw new InvalidDataException("Le lanceur produit ne prépare pas une installation de laboratoire.");
            // Building the command first makes any error it raises for these arguments surface
            // before copies are prepared or the broker launched; the built value is discarded.
            BrokerProtocol.Command(BrokerProtocol.Protocol, BrokerProtocol.Version, index, operation, new string('0', 32), consent, port, removalRequest, removalConsent);
            // Awaiting a faulted or canceled start rethrows its failure before any further copies
            // are prepared.
            if (started?.IsFaulted == true || started?.IsCanceled == true) await started;
            await Prepare(index);
            // The caller's helper is re-verified against the hash, and its size must equal the
            // catalogued size at that index; the lease closes when the method returns.
            using var localHelper = await BrokerLaunch.Verify(helper, hash, cancellationToken: default);
            if (localHelper.Stream.Length != package.Helpers[checked((int)index)].Length)
            {
                throw new InvalidDataException("Taille de l’auxiliaire d’origine inattendue.");
            }
            // The first run launches the broker; later runs reuse the same process.
            started ??= Start();
            var process = await started;
            return await process.Run(index, operation, consent, port, removalRequest, removalConsent);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Adapts a started BrokerLaunch: runs go over its connection through
    /// MachineClient.RunViaBroker, and disposing the adapter disposes the launch.
    /// </summary>
    private sealed class ProductProcess(BrokerLaunch broker) : IInstallationBrokerProcess
    {
        public Task<MachineResult> Run(
            uint index,
            MachineOperation operation,
            bool consent,
            int? port,
            string? removalRequest = null,
            bool removalConsent = false) => MachineClient.RunViaBroker(broker.Connection, index, operation, consent, port, cancellationToken: default,
                removalRequest: removalRequest, removalConsent: removalConsent);

        public ValueTask DisposeAsync() => broker.DisposeAsync();
    }

    internal InstallationMachineRunner RemovalRunner(
        PayloadManifest current, TrustedRelease[] history, InstallationMachineRunner? historical = null)
    {
        ReleaseHistory.Validate(current, history);
        // With more than one helper, the package catalogues the history, so historical releases go
        // through the broker; with a single helper they use the historical runner directly.
        var cataloguedHistory = package.Helpers.Count > 1;
        package.RequireReleases(current, previous: null, cataloguedHistory ? history : [], upgrades: null);
        // Only releases with machine payload protocol 1 qualify as historical targets, matched
        // case-insensitively.
        var historicalHashes = history
            .Where(release => release.Manifest.MachinePayloadProtocol == 1)
            .Select(release => release.Manifest.MachineSHA256)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        historical ??= static (helper, hash, op, consent, port, laboratory) =>
            MachineClient.Run(helper, hash, op, consent, port: port, laboratory: laboratory);
        return async (helper, hash, operation, consent, port, laboratory) =>
        {
            if (string.Equals(hash, current.MachineSHA256, StringComparison.OrdinalIgnoreCase))
                return await Run(helper, hash, operation, consent, port, laboratory);
            // Any other hash must be a known historical one asking only for ReleasePayload, with
            // no consent and no port.
            if (!historicalHashes.Contains(hash)
                || operation != MachineOperation.ReleasePayload || consent || port is not null)
                throw new InvalidDataException("Le retrait historique demandé n’appartient pas à cette fabrication.");
            if (cataloguedHistory)
                return await Run(helper, hash, operation, false, null, laboratory);
            // Direct historical runs still take the gate, so they neither overlap broker
            // operations nor run after disposal.
            await gate.WaitAsync();
            try
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (package.Helpers[0].ReleaseRecovery is not null)
                    throw new InvalidDataException("La récupération historique nécessite son catalogue complet d’auxiliaires.");
                return await historical(helper, hash, operation, false, null, laboratory);
            }
            finally { gate.Release(); }
        };
    }

    private async Task<IInstallationBrokerProcess> Start()
    {
        try
        {
            // Without storage, every catalogued helper is verified from disk and kept open, while
            // Prepare supplies copies when storage exists. Each lease is added before its size
            // check, so a mismatch still releases it.
            for (var i = 0; package.Storage is null && i < package.Helpers.Count; i++)
            {
                var copy = await BrokerLaunch.Verify(package.HelperPath(i), package.Helpers[i].SHA256);
                copies.Add(copy);
                if (copy.Stream.Length != package.Helpers[i].Length)
                {
                    throw new InvalidDataException("Taille d'auxiliaire inattendue.");
                }
            }
            // Recovery helpers are verified for any helper that declares one, whether or not the
            // package has storage.
            for (var i = 0; i < package.Helpers.Count; i++)
            {
                var recovery = package.Helpers[i].ReleaseRecovery;
                if (recovery is null)
                {
                    continue;
                }
                var copy = await BrokerLaunch.Verify(
                    package.RecoveryPath(i), recovery.SHA256);
                copies.Add(copy);
                if (copy.Stream.Length != recovery.Length)
                {
                    throw new InvalidDataException("Taille de l’auxiliaire de récupération inattendue.");
                }
            }
            copies.Add(await BrokerLaunch.Verify(package.BrokerPath, package.SHA256));
            return await launch();
        }
        catch
        {
            // Any failure releases all leases and rethrows, leaving the started task faulted.
            ReleaseCopies();
            throw;
        }
    }

    internal Task<InstallOutcome> Execute(Func<Task<InstallOutcome>> transaction)
    {
        // The close message stands alone when there is no prior warning, or is appended after a
        // newline.
        return Execute(transaction, static (outcome, close) => outcome with
        {
            Warning = string.IsNullOrWhiteSpace(outcome.Warning)
                ? "Les opérations d’installation sont terminées, mais la fermeture du lanceur n’a pas été confirmée : " + close.Message
                : outcome.Warning + "\n" + "Les opérations d’installation sont terminées, mais la fermeture du lanceur n’a pas été confirmée : " + close.Message
        });
    }

    internal Task<RemovalOutcome> Execute(Func<Task<RemovalOutcome>> transaction) =>
        Execute(transaction, static (outcome, close) => outcome with
        {
            Warnings =
            [
                .. outcome.Warnings,
                "La fermeture du lanceur de désinstallation n’a pas été confirmée : " + close.Message
            ]
        });

    private async Task<T> Execute<T>(Func<Task<T>> transaction, Func<T, Exception, T> withCloseWarning)
    {
        T outcome;
        try
        {
            outcome = await transaction();
        }
        catch (Exception original)
        {
            // A failing transaction still disposes the session; a close error is stored in the
            // original exception's Data under InstallationBrokerCloseError, and the original is
            // rethrown.
            try
            {
                await DisposeAsync();
            }
            catch (Exception close)
            {
                original.Data["InstallationBrokerCloseError"] = close.ToString();
            }
            throw;
        }
        try
        {
            await DisposeAsync();
        }
        catch (Exception close)
        {
            return withCloseWarning(outcome, close);
        }
        return outcome;
    }

    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync();
        try
        {
            // Idempotent: a second call returns at once, even if the first close failed.
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (started is null)
            {
                ReleaseCopies();
                closeConfirmed = true;
                return;
            }
            IInstallationBrokerProcess process;
            try
            {
                process = await started;
            }
            catch
            {
                ReleaseCopies();
                return;
            }
            // closeConfirmed is set only if process disposal succeeds; copies are released either
            // way, and a disposal error propagates.
            try
            {
                await process.DisposeAsync();
                closeConfirmed = true;
            }
            finally
            {
                ReleaseCopies();
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Clearing prepared means a later Prepare would copy again; storage is disposed and recreated
    /// lazily by Prepare.
    /// </summary>
    private void ReleaseCopies()
    {
        foreach (var copy in copies)
        {
            copy.Dispose();
        }
        copies.Clear();
        prepared.Clear();
        storage?.Dispose();
        storage = null;
    }
}
