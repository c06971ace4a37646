/*
 * Keeps an interrupted installation that needs a restart able to resume. Prepare copies the
 * running installer into a per-journal folder under local app data, checks its signature and
 * SHA-256 hash, writes a receipt marked armed, and adds a Run value for the current user. Claim
 * runs in the restarted installer: it takes an exclusive claim lock, reads the receipt and does
 * nothing while the user and boot id still match. Otherwise it disarms the receipt, removes the
 * Run value, and checks account, manifest, terms, certificate, path, journal and hash before
 * returning the saved options. Complete and RetireTransferred disarm resumes, and Clean deletes
 * the disarmed ones.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Sysatia.Installation;

/// <summary>Durable, Authenticode-checked resume that an interrupted installation tells Setup to leave behind before restart.</summary>
public static class InstallationResume
{
    /// <summary>
    /// Each resume stores a value here named by Name(id) whose data is Command(id), so Windows
    /// starts the copied installer at the user's next logon.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Holds one subdirectory per resume id, each containing Installer.exe, resume.json and
    /// claim.lock.
    /// </summary>
    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sysatia", "InstallResume");
    /// <summary>
    /// InstallJournal.Pending reads the pending journal from this folder, and every receipt is
    /// checked against that journal.
    /// </summary>
    private static string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Sysatia");
    /// <summary>
    /// A new store is built for each call; the user and boot delegates supply the session identity
    /// saved in receipts, and the signature action checks an opened executable against a
    /// certificate digest.
    /// </summary>
    private static ResumeStore Store() => new(Root, InstallRoot, InstallationResumePlatform.User, InstallationResumePlatform.Boot, MaintenanceSignature.RequireInstaller);

    public static void Prepare(PayloadManifest manifest, InstallationOptions options, bool update, string terms)
    {
        InstallPayload.RequireOrdinaryUser();
        using RegistryKey autostart = Registry.CurrentUser.CreateSubKey(RunKey, true);
        // The parent executable is the source that Prepare copies into the resume folder and
        // registers.
        Store().Prepare(manifest, options, update, terms, InstallationResumePlatform.ParentExecutable(), autostart);
    }

    public static InstallationResumeChoice? Claim(PayloadManifest manifest, string id, string terms)
    {
        InstallPayload.RequireOrdinaryUser();
        using RegistryKey autostart = Registry.CurrentUser.CreateSubKey(RunKey, true);
        ResumeStore store = Store();
        try
        {
            // A null result means nothing should be resumed by this start.
            return store.Claim(manifest, id, terms, InstallationResumePlatform.ParentExecutable(), autostart);
        }
        catch
        {
            // If the value was already removed inside the store, this second call finds nothing
            // and returns, so the original exception is rethrown.
            store.RemoveRegistration(id, autostart);
            throw;
        }
    }

    public static void Complete(PayloadManifest manifest)
    {
        using RegistryKey autostart = Registry.CurrentUser.CreateSubKey(RunKey, true);
        InstallJournal? journal = InstallJournal.Pending(InstallRoot);
        ResumeStore store = Store();
        // Disarming comes first so that Clean, which skips armed receipts and ids that still have
        // a Run value, can delete this resume's folder in the same call.
        if (journal is not null && journal.ManifestHash == InstallJournal.Digest(manifest))
            store.Disarm(journal.Id, autostart);
        store.Clean(autostart);
    }

    internal static void RetireTransferred(PayloadManifest release, InstallJournal journal)
    {
        using RegistryKey autostart = Registry.CurrentUser.CreateSubKey(RunKey, true);
        Store().RetireTransferred(release, journal, autostart);
    }

    /// <summary>
    /// Manifest, Terms, Certificate and SHA256 hold 64 uppercase hex digits, Boot holds an "N"
    /// guid, and Length is the installer size in bytes. Claim acts only while Armed is true.
    /// </summary>
    internal sealed record Receipt(int Schema, string Id, string Manifest, string User, string Boot, string Terms, string Certificate, InstallationOptions Options, bool Update, long Length, string SHA256, bool Armed);

    // Identity and exclusion are per resume/session. Installation assets are shared; stale compatible copies are retired conservatively.
    internal sealed class ResumeStore(string root, string installRoot, Func<string> user, Func<string> boot, Action<ExecutableLease, string> signature)
    {
        private string DirectoryFor(string id)
        {
            // Only the canonical lowercase 32-digit form is accepted: an id with uppercase hex
            // parses but fails the round-trip comparison. So an id can never add path separators
            // or other segments, and the empty guid is refused.
            if (!Guid.TryParseExact(id, "N", out Guid parsed) || parsed == Guid.Empty || parsed.ToString("N") != id)
                throw new IOException("Identifiant de reprise invalide.");
            return Path.Combine(Path.GetFullPath(root), id);
        }

        private string Exe(string id) => Path.Combine(DirectoryFor(id), "Installer.exe");
        internal string Command(string id)
        {
            string path = Exe(id);
            // The path goes inside double quotes in the Run command, so an embedded quote or
            // control character would change how the command line splits.
            if (path.Any(character => character is '"' || char.IsControl(character)))
                throw new IOException("Chemin de reprise invalide.");
            string command = "\"" + path + "\" /RESUMEINSTALL=" + id;
            // Keeps the complete Run command within 260 characters; a long profile path can exceed
            // this limit, and no resume is set up in that case.
            if (command.Length > 260)
                throw new IOException("Le chemin du profil est trop long pour la reprise automatique.");
            return command;
        }
        private static string Name(string id) => "Sysatia.InstallResume." + id;
        /// <summary>
        /// Unknown JSON properties make deserialization fail, and the depth cap limits how deeply
        /// the receipt may nest.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new() { MaxDepth = 6, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

        private Receipt Read(string id)
        {
            using ExecutableLease file = new(Path.Combine(DirectoryFor(id), "resume.json"));
            // The receipt is rejected at over 8 KiB before any parsing.
            if (file.Stream.Length > 8 * 1024) throw new IOException("Suivi de reprise trop volumineux.");
            Receipt receipt = JsonSerializer.Deserialize<Receipt>(file.Stream, Json) ?? throw new IOException("Suivi de reprise absent.");
            // The length range of 1 byte to 1 GiB matches the range Prepare enforces on the source
            // installer.
            if (receipt.Schema != 1 || receipt.Id != id || receipt.Options == null || receipt.Length < 1 || receipt.Length > 1024 * 1024 * 1024
                || !Digest(receipt.Manifest) || !Digest(receipt.Terms) || !Digest(receipt.Certificate) || !Digest(receipt.SHA256) || !Guid.TryParseExact(receipt.Boot, "N", out _))
                throw new IOException("Suivi de reprise invalide.");
            return receipt;
        }

        private void Write(Receipt receipt)
        {
            // Writes to a uniquely named temporary file, then moves it over resume.json, so
            // readers see either the old receipt or the complete new one.
            string path = Path.Combine(DirectoryFor(receipt.Id), "resume.json"), temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, receipt);
                    // Flushing to disk before the move keeps a restart from leaving a renamed but
                    // empty or truncated receipt.
                    stream.Flush(true);
                }
                File.Move(temporary, path, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Accepts exactly the format Convert.ToHexString gives for a SHA-256 digest: 32 bytes
        /// become 64 characters from 0-9 and A-F.
        /// </summary>
        private static bool Digest(string value) => value != null && value.Length == 64 && value.All(char.IsAsciiHexDigitUpper);
        private static void MatchJournal(InstallJournal? journal, PayloadManifest manifest, string id, InstallationOptions options)
        {
            // The resume stays valid only while the pending journal has the same id, is in the
            // RestartRequired phase, and has the same manifest digest, version and options.
            if (journal is null || journal.Id != id || journal.Phase != "RestartRequired" || journal.ManifestHash != InstallJournal.Digest(manifest)
                || journal.Version != manifest.Version || journal.Options != options)
                throw new IOException("Cette reprise ne correspond plus à l’installation en attente. Aucun nouvel essai automatique ne sera lancé.");
        }

        internal void RemoveRegistration(string id, RegistryKey key)
        {
            // Reading without expansion, together with the kind check, means only a plain string
            // value that equals this id's command is deleted. Anything else is kept, and an
            // exception reports it.
            object? value = key.GetValue(Name(id), null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value is null) return;
            _ = value as string ?? throw new IOException("Une autre commande occupe la reprise ; elle a été conservée.");
            if (value as string != Command(id) || key.GetValueKind(Name(id)) != RegistryValueKind.String) throw new IOException("Une autre commande occupe la reprise ; elle a été conservée.");
            key.DeleteValue(Name(id));
            key.Flush();
        }

        internal void Prepare(PayloadManifest manifest, InstallationOptions options, bool update, string terms, string source, RegistryKey key)
        {
            InstallJournal journal = InstallJournal.Pending(installRoot) ?? throw new IOException("Installation à reprendre introuvable.");
            // Options saved in the journal take precedence when WithOptions returns them;
            // otherwise the caller's options are kept.
            options = journal.WithOptions(options).Options ?? options;
            MatchJournal(journal, manifest, journal.Id, options);
            string? certificate = manifest.CertificateSHA256;
            if (!Digest(terms) || certificate is null || !Digest(certificate))
                throw new IOException("Accords de reprise indisponibles.");
            string command = Command(journal.Id), registration = Name(journal.Id);
            object? existing = key.GetValue(registration, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // Stops before any file is touched if a different command or a non-string value
            // already uses this registration name.
            if (existing is not null && (existing as string is null || existing as string != command || key.GetValueKind(registration) != RegistryValueKind.String))
                throw new IOException("Une autre commande occupe la reprise ; elle a été conservée.");

            // A retry proves the earlier attempt did not complete. Retire every other stale resume; a broken old update
            // must not block the only path that can repair this installation.
            Clean(key, journal.Id);
            Directory.CreateDirectory(root);
            using ExecutableLease.DirectoryProtection rootLock = ExecutableLease.ProtectDirectory(root);
            string directory = DirectoryFor(journal.Id);
            Directory.CreateDirectory(directory);
            using ExecutableLease.DirectoryProtection directoryLock = ExecutableLease.ProtectDirectory(directory);
            using (ExecutableLease wanted = new(source))
            {
                long length = wanted.Stream.Length;
                if (length < 1 || length > 1024 * 1024 * 1024) throw new IOException("Taille de l’installateur de reprise invalide.");
                // The signature is checked on the source before hashing. Both steps read the
                // stream, which is why the position is reset after each one.
                signature(wanted, certificate);
                wanted.Stream.Position = 0;
                string hash = Convert.ToHexString(SHA256.HashData(wanted.Stream));
                wanted.Stream.Position = 0;
                string copy = Exe(journal.Id);

                // Never replace the exact executable an existing Run entry can still start.
                if (File.Exists(copy))
                {
                    using ExecutableLease saved = new(copy);
                    // An existing copy may be reused only if its length and hash equal the current
                    // source's.
                    if (saved.Stream.Length != wanted.Stream.Length || Convert.ToHexString(SHA256.HashData(saved.Stream)) != hash)
                        throw new IOException("La copie de reprise a changé ; elle est conservée sans être exécutée.");
                }
                else
                {
                    string temporary = copy + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        { wanted.Stream.CopyTo(output); output.Flush(true); }
                        // The move does not overwrite, so a copy that appears between the
                        // existence check and this move makes Prepare fail instead of replacing
                        // it.
                        File.Move(temporary, copy);
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
                using ExecutableLease check = new(copy);
                // The copy that will actually run is reopened, and its hash and signature are
                // checked again.
                if (check.Stream.Length != wanted.Stream.Length || Convert.ToHexString(SHA256.HashData(check.Stream)) != hash)
                    throw new IOException("La copie de reprise n’est pas complète.");
                check.Stream.Position = 0;
                signature(check, certificate);
                // The receipt is written before the Run value, so the registration never points to
                // a folder without an armed receipt.
                Write(new(1, journal.Id, InstallJournal.Digest(manifest), user(), boot(), terms, certificate, options, update, wanted.Stream.Length, hash, true));
                key.SetValue(registration, command, RegistryValueKind.String);
                key.Flush();
            }
        }

        internal InstallationResumeChoice? Claim(PayloadManifest manifest, string id, string terms, string source, RegistryKey key)
        {
            // Any failure removes the Run value so that a broken resume is not started again at
            // the next logon.
            try { return ClaimCore(manifest, id, terms, source, key); }
            catch { RemoveRegistration(id, key); throw; }
        }

        private InstallationResumeChoice? ClaimCore(PayloadManifest manifest, string id, string terms, string source, RegistryKey key)
        {
            string directory = DirectoryFor(id);
            using ExecutableLease.DirectoryProtection directoryLock = ExecutableLease.ProtectDirectory(directory);
            string lockPath = Path.Combine(directory, "claim.lock");
            // A claim.lock that is a reparse point is refused rather than opened.
            if (File.Exists(lockPath) && (File.GetAttributes(lockPath) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Verrou de reprise invalide.");
            using FileStream claimLock = new(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            Receipt receipt;
            try
            {
                receipt = Read(id);
            }
            catch
            {
                RemoveRegistration(id, key);
                throw;
            }
            // A receipt that is already disarmed only has its leftover registration removed.
            if (!receipt.Armed) { RemoveRegistration(id, key); return null; }
            // Any same-session start stays armed and outside this disarming path.
            if (receipt.User == user() && receipt.Boot == boot()) return null;
            RemoveRegistration(id, key);
            // The receipt is disarmed before any check, so a failed check still leaves nothing
            // that could run again.
            Write(receipt with { Armed = false });
            // The running installer must be the copied Installer.exe itself; paths are compared
            // case-insensitively.
            if (receipt.User != user() || receipt.Manifest != InstallJournal.Digest(manifest) || receipt.Terms != terms
                || receipt.Certificate != manifest.CertificateSHA256 || !Path.GetFullPath(source).Equals(Exe(id), StringComparison.OrdinalIgnoreCase))
                throw new IOException("La reprise ne correspond pas au compte, aux accords ou à cet installateur.");
            MatchJournal(InstallJournal.Pending(installRoot), manifest, id, receipt.Options);
            using ExecutableLease executable = new(Exe(id));
            // The executable must still have the length and hash recorded at Prepare; only then is
            // its signature checked again, from the start of the stream.
            if (executable.Stream.Length != receipt.Length || Convert.ToHexString(SHA256.HashData(executable.Stream)) != receipt.SHA256)
                throw new IOException("L’installateur de reprise a changé. Aucun nouvel essai n’a démarré.");
            executable.Stream.Position = 0;
            signature(executable, receipt.Certificate);
            return new(receipt.Options, receipt.Update);
        }

        internal void Disarm(string id, RegistryKey key)
        {
            // The registration is removed first, and then any receipt present is rewritten with
            // Armed false. A missing folder leaves nothing more to do.
            RemoveRegistration(id, key);
            string directory = DirectoryFor(id);
            if (!Directory.Exists(directory)) return;
            using ExecutableLease.DirectoryProtection directoryLock = ExecutableLease.ProtectDirectory(directory);
            if (File.Exists(Path.Combine(directory, "resume.json")))
                Write(Read(id) with { Armed = false });
        }

        internal void RetireTransferred(PayloadManifest release, InstallJournal journal, RegistryKey key)
        {
            // The journal must still be the pending one and must belong to this release's
            // manifest.
            if (InstallJournal.Pending(installRoot) != journal || journal.ManifestHash != InstallJournal.Digest(release))
                throw new IOException("La tentative à remplacer a changé ; sa reprise est conservée.");
            // With neither a receipt nor a Run value there is nothing to retire. A Run value
            // without a receipt makes Read throw.
            if (!File.Exists(Path.Combine(DirectoryFor(journal.Id), "resume.json")) && key.GetValue(Name(journal.Id)) == null) return;
            Receipt receipt = Read(journal.Id);
            if (receipt.Manifest != journal.ManifestHash || receipt.User != user() || receipt.Options != journal.Options
                || receipt.Certificate != release.CertificateSHA256)
                throw new IOException("La reprise précédente ne correspond pas à cette tentative ; elle est conservée.");
            // Keep the transferred executable and claim lock. Disarming prevents the previous command from running while a
            // compatible current retry can still reference the old path/session and reconnect the new tracker.
            Disarm(journal.Id, key);
        }

        internal void Clean(RegistryKey key, string? except = null)
        {
            if (!Directory.Exists(root)) return;
            using ExecutableLease.DirectoryProtection rootLock = ExecutableLease.ProtectDirectory(root);
            foreach (string directory in Directory.EnumerateDirectories(root))
            {
                string name = Path.GetFileName(directory);
                // Skips the excepted id, folder names that are not canonical resume ids, and any
                // id that still has a Run value.
                if (name == except || !Guid.TryParseExact(name, "N", out Guid guid) || guid == Guid.Empty || guid.ToString("N") != name
                    || key.GetValue(Name(name)) != null) continue;
                try
                {
                    using (IDisposable? locked = ExecutableLease.ProtectDirectory(directory))
                    {
                        Receipt receipt = Read(name);
                        // Armed receipts and receipts saved by another user are kept.
                        if (receipt.Armed || receipt.User != user()) continue;
                        string file = Exe(name);
                        // The executable is deleted only if its length and hash still match the
                        // receipt; otherwise the whole folder is kept.
                        if (File.Exists(file)) { using (ExecutableLease executable = new(file)) { if (executable.Stream.Length != receipt.Length || Convert.ToHexString(SHA256.HashData(executable.Stream)) != receipt.SHA256) continue; } File.Delete(file); }
                        File.Delete(Path.Combine(directory, "claim.lock"));
                        File.Delete(Path.Combine(directory, "resume.json"));
                    }
                    // The folder is deleted without recursion, so any remaining unexpected file
                    // makes this fail, and the folder stays.
                    Directory.Delete(directory);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
                { }
            }
        }
    }
}
