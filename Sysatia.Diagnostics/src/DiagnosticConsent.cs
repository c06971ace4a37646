/*
 * Keeps a user's diagnostics consent as a small JSON record in a "diagnostics-v2" directory beside
 * the configuration file, and purges collected files when consent is newly granted or withdrawn.
 * TrySetEnabled takes an exclusive lock file through Acquire, reads the previous state with Read,
 * writes the new state through AtomicWrite, then notifies DiagnosticEvents and re-reads the state
 * to confirm it. Read returns a default, disabled state instead of throwing for anything that does
 * not match the expected shape exactly. A newly created directory gets a protected access list for
 * the current Windows user alone, and reparse points are refused throughout.
 */
namespace Sysatia.Diagnostics;

using System.Text.Json;
using System.Security.AccessControl;
using System.Security.Principal;

public static class DiagnosticConsent
{
    /// <summary>
    /// Read rejects any stored state whose InformationRevision differs, so raising this value makes
    /// every older record read as disabled.
    /// </summary>
    private const int CurrentInformationRevision = 3;
    /// <summary>
    /// Any failure, including an invalid path, counts as no consent.
    /// </summary>
    public static bool IsEnabled(string configurationPath)
    {
        try { return Read(DirectoryPath(configurationPath)).Enabled; }
        catch { return false; }
    }
    /// <summary>
    /// Same as TrySetEnabled with its success result discarded.
    /// </summary>
    public static void SetEnabled(string configurationPath, bool enabled) => TrySetEnabled(configurationPath, enabled);
    public static bool TrySetEnabled(string configurationPath, bool enabled)
    {
        // Disabling notifies the active session before any file work, so collection stops even if
        // the write below fails; enabling is announced only after the write succeeds.
        if (!enabled) DiagnosticEvents.ConsentChanged(configurationPath, false);
        try
        {
            var directory = DirectoryPath(configurationPath);
            using (var gate = Acquire(directory))
            {
                // Acquire returns null when the directory is unsafe or the lock stays busy past
                // its budget; the change is then abandoned.
                if (gate is null) return false;
                var previous = Read(directory);
                // Switching from off to on removes files left from an earlier period before the
                // new state is written.
                if (enabled && !previous.Enabled) Purge(directory);
                var now = DateTimeOffset.UtcNow;
                // Generation is kept only when consent stays on; every other transition gets a
                // fresh identifier. AgreedAtUtc likewise keeps the first agreement time, so
                // enabling at 10:00 and again at 11:00 keeps 10:00, while disabling clears it.
                var state = new ConsentState
                {
                    Enabled = enabled,
                    Generation = enabled && previous.Enabled ? previous.Generation : Guid.NewGuid().ToString("N"),
                    InformationRevision = CurrentInformationRevision,
                    AgreedAtUtc = !enabled ? null : previous.Enabled ? previous.AgreedAtUtc : now
                };
                AtomicWrite(Path.Combine(directory, "consent.state"), JsonSerializer.SerializeToUtf8Bytes(state));
                // Turning off purges only after the disabled state is on disk.
                if (!enabled) Purge(directory);
            }
            DiagnosticEvents.ConsentChanged(configurationPath, enabled);
            // Success means the value read back matches the request, so a written state that Read
            // rejects still reports failure.
            return IsEnabled(configurationPath) == enabled;
        }
        catch { return false; }
    }
    /// <summary>
    /// For example "C:\App\settings.json" maps to "C:\App\diagnostics-v2".
    /// </summary>
    internal static string DirectoryPath(string configurationPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configurationPath))!, "diagnostics-v2");
    internal static ConsentState Read(string directory)
    {
        try
        {
            // Reading never creates the directory.
            if (!SafeDirectory(directory, false)) return new();
            var path = Path.Combine(directory, "consent.state");
            // The 256-byte cap is checked again on the open stream because the file can change
            // between these calls.
            if (!File.Exists(path) || new FileInfo(path).Length > 256 || IsReparse(path)) return new();
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > 256) return new();
            var bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
            using var document = JsonDocument.Parse(bytes);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return new();
            var names = document.RootElement.EnumerateObject().Select(property => property.Name).ToArray();
            // Exactly four distinct known property names are accepted; extra, missing or repeated
            // names give the default state.
            if (names.Length != 4 ||
                names.Distinct(StringComparer.Ordinal).Count() != 4 ||
                names.Any(name => name is not ("Enabled" or "Generation" or "InformationRevision" or "AgreedAtUtc")))
                return new();
            var parsed = JsonSerializer.Deserialize<ConsentState>(bytes);
            // An enabled state needs a UTC agreement time after the Unix epoch and not in the
            // future; a disabled state must carry no time.
            return parsed is not null && Guid.TryParseExact(parsed.Generation, "N", out _) &&
                parsed.InformationRevision == CurrentInformationRevision &&
                (parsed.Enabled
                    ? parsed.AgreedAtUtc is { Offset: { } offset } time && offset == TimeSpan.Zero && time > DateTimeOffset.UnixEpoch && time <= DateTimeOffset.UtcNow
                    : parsed.AgreedAtUtc is null)
                    ? parsed : new();
        }
        catch { return new(); }
    }
    /// <summary>
    /// The lock is held as long as the returned stream stays open. FileShare.None makes a second
    /// opener fail with IOException, which is retried every 10 ms until the budget, 250 ms by
    /// default, runs out.
    /// </summary>
    internal static FileStream? Acquire(string directory, string name = "queue.lock", int budgetMilliseconds = 250)
    {
        if (!SafeDirectory(directory, true)) return null;
        var start = Environment.TickCount64;
        while (true)
        {
            try
            {
            var path = Path.Combine(directory, name);
            if (IsReparse(path)) return null;
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                if (Environment.TickCount64 - start >= budgetMilliseconds) return null;
                System.Threading.Thread.Sleep(10);
            }
        }
    }
    internal static bool SafeDirectory(string path, bool create)
    {
        if (!Directory.Exists(path))
        {
            if (!create) return false;
            // The new directory drops inherited rules and grants full control, inherited by
            // children, only to the current user as owner.
            DirectorySecurity security = new();
            using var identity = WindowsIdentity.GetCurrent();
            System.Security.Principal.SecurityIdentifier? user = identity.User;
            if (user is null) return false;
            security.SetOwner(user);
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new FileSystemAccessRule(user,
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            FileSystemAclExtensions.CreateDirectory(security, path);
        }
        // An existing directory is accepted as it is, unless it is a reparse point.
        return !IsReparse(path);
    }
    /// <summary>
    /// A path that does not exist is not a reparse point.
    /// </summary>
    internal static bool IsReparse(string path) => (File.Exists(path) || Directory.Exists(path)) &&
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    internal static void AtomicWrite(string path, byte[] bytes)
    {
        if (IsReparse(path)) throw new IOException("Unsafe diagnostic file.");
        // A uniquely named temporary file in the same directory lets File.Move replace the target
        // in one step.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // After a successful move the temporary file no longer exists, so the cleanup delete only
        // matters on failure, and its errors are ignored.
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes); stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally { try { File.Delete(temporary); } catch { } }
    }
    /// <summary>
    /// Deletes .json, .tmp and .session files and attempt.state; consent.state and queue.lock
    /// remain. A file that cannot be deleted is skipped.
    /// </summary>
    internal static void Purge(string directory)
    {
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            var name = Path.GetFileName(file);
            if (name.EndsWith(".json", StringComparison.Ordinal) ||
                name.EndsWith(".tmp", StringComparison.Ordinal) ||
                name.EndsWith(".session", StringComparison.Ordinal) ||
                name == "attempt.state")
                try { File.Delete(file); } catch { }
        }
    }
}
/// <summary>
/// Serialized shape of the consent record; a new instance is disabled with an empty Generation,
/// which is the fallback Read returns.
/// </summary>
internal sealed class ConsentState
{
    public bool Enabled { get; set; }
    public string Generation { get; set; } = "";
    public int InformationRevision { get; set; }
    public DateTimeOffset? AgreedAtUtc { get; set; }
}
