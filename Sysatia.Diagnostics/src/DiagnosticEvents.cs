/*
 * A process-wide facade holds one current DiagnosticSession and forwards calls to it. Start and
 * StartAutomatic swap in a new session atomically and dispose the one they replace. Each
 * forwarding method swallows exceptions and does nothing, or returns false or a completed task,
 * when no session is active. DiagnosticStages turns optional per-stage timings into records for a
 * session. ConsentChanged passes notifications from DiagnosticConsent to the session only when its
 * configuration path matches.
 */
namespace Sysatia.Diagnostics;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Optional timings for the stages of one recorded operation.
/// </summary>
public readonly record struct DiagnosticStages(
    TimeSpan? ClientLease = null,
    TimeSpan? ClientAdmission = null,
    TimeSpan? RemoteExchange = null,
    TimeSpan? OwnerLane = null,
    TimeSpan? OwnerGate = null,
    TimeSpan? OwnerRead = null)
{
    /// <summary>
    /// Stages are listed in fixed order, and null or negative durations are skipped: ClientLease of
    /// 5 ms with OwnerRead of -1 ms yields a single "client-lease" entry.
    /// </summary>
    internal List<DiagnosticStage> Snapshot()
    {
        var result = new List<DiagnosticStage>(6);
        Add("client-lease", ClientLease);
        Add("client-admission", ClientAdmission);
        Add("remote-exchange", RemoteExchange);
        Add("owner-lane", OwnerLane);
        Add("owner-gate", OwnerGate);
        Add("owner-read", OwnerRead);
        return result;

        void Add(string stage, TimeSpan? duration)
        {
            if (duration is not null && duration.GetValueOrDefault() >= TimeSpan.Zero)
                result.Add(new()
                {
                    Stage = stage,
                    Duration = DiagnosticSchema.Duration(duration)
                });
        }
    }
}

public static class DiagnosticEvents
{
    /// <summary>
    /// Stored as 1 or 0; transport starts enabled.
    /// </summary>
    private static int transportEnabled = 1;
    private static DiagnosticSession? current;
    /// <summary>
    /// False when no session has been started.
    /// </summary>
    public static bool IsEnabled => Volatile.Read(ref current)?.IsEnabled == true;
    public static void ConfigureTransport(bool enabled)
    {
        Volatile.Write(ref transportEnabled, enabled ? 1 : 0);
        // Turning transport off also cancels it in the current session; turning it on only sets
        // the flag.
        if (!enabled) Volatile.Read(ref current)?.CancelTransport();
    }
    public static bool TransportEnabled => Volatile.Read(ref transportEnabled) != 0;
    public static DiagnosticSession Start(string configurationPath, string appVersion, string component,
        string fromVersion = "unknown", string toVersion = "unknown")
    {
        var session = new DiagnosticSession(configurationPath, appVersion, component, fromVersion, toVersion);
        // The new session is published before the old one is disposed, so concurrent calls reach
        // one of the two sessions.
        Interlocked.Exchange(ref current, session)?.Dispose();
        return session;
    }
    public static DiagnosticSession StartAutomatic(string configurationPath, string appVersion, string component,
        string fromVersion = "unknown", string toVersion = "unknown")
    {
        // Same as Start apart from the extra constructor arguments null and true.
        var session = new DiagnosticSession(configurationPath, appVersion, component, fromVersion, toVersion, null, true);
        Interlocked.Exchange(ref current, session)?.Dispose();
        return session;
    }
    [SuppressMessage("Design", "CA1031", Justification =
        "Diagnostics must never propagate failures into application behavior.")]
    public static void Record(string operation, string outcome, TimeSpan? elapsed = null, long? bytes = null,
        string error = "none", int? nativeCode = null, string? nativeKind = null,
        ReadPattern pattern = ReadPattern.Unknown,
        DiagnosticStages? stages = null)
    {
        try
        {
            // The session is read once, so a concurrent replacement either receives this record or
            // misses it.
            Volatile.Read(ref current)?.Record(operation, outcome, elapsed, bytes, error, nativeCode, nativeKind, pattern, stages);
        }
        catch { }
    }
    [SuppressMessage("Design", "CA1031", Justification =
        "Diagnostics must never propagate failures into application behavior.")]
    public static bool UpdateMetadata(string? fromVersion = null, string? toVersion = null,
        string? dokany = null, string? dokanySource = null, string? dokanyState = null)
    {
        try
        {
            // True only when a session exists and it reports success.
            return Volatile.Read(ref current)?.UpdateMetadata(fromVersion, toVersion, dokany, dokanySource,
                dokanyState) == true;
        }
        catch { return false; }
    }
    [SuppressMessage("Design", "CA1031", Justification =
        "Diagnostics must never propagate failures into application behavior.")]
    public static void RecordFailure(string operation, Exception error, TimeSpan? elapsed = null,
        DiagnosticStages? stages = null)
    {
        try
        {
            // Classify maps the exception to a category; "cancelled" and "timeout" become the
            // outcome as well, every other category is recorded as "failed", and the category goes
            // in as the error.
            var category = DiagnosticSchema.Classify(error);
            Record(operation, category == "cancelled" ? "cancelled" : category == "timeout" ? "timeout" : "failed",
                elapsed, error: category, stages: stages);
        }
        catch { }
    }
    [SuppressMessage("Design", "CA1031", Justification =
        "Diagnostics must never propagate failures into application behavior.")]
    public static void SetEnabled(bool enabled)
    {
        // Changes only the current session and leaves the stored consent file untouched.
        try { Volatile.Read(ref current)?.SetEnabled(enabled); }
        catch { }
    }
    [SuppressMessage("Design", "CA1031", Justification =
        "Diagnostics must never propagate failures into application behavior.")]
    public static Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Completes at once when no session is active.
        try { return Volatile.Read(ref current)?.FlushAsync(cancellationToken) ?? Task.CompletedTask; }
        catch { return Task.CompletedTask; }
    }
    [SuppressMessage("Design", "CA1031", Justification =
        "Diagnostics must never propagate failures into application behavior.")]
    public static Task StopAsync(TimeSpan budget)
    {
        // The time budget is passed on to the session unchanged.
        try { return Volatile.Read(ref current)?.StopAsync(budget) ?? Task.CompletedTask; }
        catch { return Task.CompletedTask; }
    }
    internal static void ConsentChanged(string path, bool enabled)
    {
        try
        {
            var active = Volatile.Read(ref current);
            // Full paths are compared case-insensitively, so relative or differently cased paths
            // to the same configuration file match.
            if (active is not null && string.Equals(Path.GetFullPath(path),
                Path.GetFullPath(active.ConfigurationPath), StringComparison.OrdinalIgnoreCase))
                active.ConsentChanged(enabled);
        }
        catch { }
    }
}
