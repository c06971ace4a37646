/*
 * Defines the closed vocabulary, the bucketing rules and the JSON shapes for diagnostic batches.
 * DiagnosticSchema checks names against fixed sets, or collapses them to "unexpected" or
 * "unknown". It keeps a native code only when that code is listed for its kind, and turns
 * durations and sizes into small bucket indices. DiagnosticBatch carries losses, aggregated
 * counters and single incidents, whose fields hold those normalized strings and indices. Json
 * writes them in camelCase and refuses unknown properties when reading.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sysatia.Diagnostics;

/// <summary>
/// Stateless once initialized; every set uses ordinal comparison, so "Read" or "OK" do not match.
/// </summary>
internal static class DiagnosticSchema
{
    internal const int MaximumBatchBytes = 16 * 1024;
    internal const int MaximumQueueBytes = 256 * 1024;
    internal const int MaximumCount = 1_000_000;
    /// <summary>
    /// With Disallow, reading JSON that carries a property none of these classes declares throws
    /// JsonException rather than dropping the property; camelCase writes BatchId as batchId.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Names outside this set fail IsOperation. The group comments are labels only, since
    /// membership is flat, and IsFrequent and IsIncident keep separate lists of their own.
    /// </summary>
    private static readonly HashSet<string> Operations = new(StringComparer.Ordinal)
    {
        // Public runtime and user operations emitted today.
        "install",
        "install-preflight",
        "install-dependency",
        "install-resume",
        "uninstall",
        "uninstall-cleanup",
        "startup",
        "runtime-ready",
        "ui-ready",
        "shutdown",
        "ui-action",
        "discovery",
        "pairing",
        "share-create",
        "share-update",
        "share-remove",
        "unpair",
        "mount",
        "unmount",
        "catalog",
        "list",
        "search",
        "open",
        "read",
        "write",
        "flush",
        "close",
        "stat",
        "create",
        "rename",
        "delete",
        "permission-check",
        "novelty-detect",
        "novelty-observe",
        "novelty-ack",
        "settings",
        "update-check",
        "update-offer",
        "update-download",
        "update-verify",
        "update-install",
        "lock",
        "unlock",
        "length",
        "basic",
        "space",
        "select",
        "hello",

        // Host service operations.
        "serve-open",
        "serve-close",
        "serve-stat",
        "serve-list",
        "serve-search",
        "serve-read",
        "serve-write",
        "serve-flush",
        "serve-length",
        "serve-basic",
        "serve-delete",
        "serve-rename",
        "serve-lock",
        "serve-unlock",
        "serve-space",
        "serve-select",
        "serve-hello",
        "serve-catalog",

        // User-operation phases and waits.
        "drive-read",
        "drive-read-wait",

        // Non-overlapping installation/uninstall phases.
        "install-files",
        "install-dokany",
        "install-machine",
        "install-payload-prepare",
        "install-payload-commit",
        "install-msix",
        "install-maintenance",
        "install-maintenance-repair",
        "install-maintenance-retire",
        "install-validation",
        "install-rollback",
        "install-cleanup",
        "uninstall-network",
        "uninstall-msix",
        "uninstall-payload",
        "uninstall-dokany",
        "uninstall-certificate",

        // Host data-plane leases and native exits.
        "read-admission",
        "read-exchange",
        "serve-read-lane",
        "serve-read-gate",
        "serve-read-native",

        // Non-overlapping diagnostics sender observation.
        "diagnostics-send",

        "connection",
    };

    /// <summary>
    /// Of these outcomes, only failed, timeout, abnormal, incomplete and unconfirmed make an
    /// incident by themselves in IsIncident.
    /// </summary>
    private static readonly HashSet<string> Outcomes = new(StringComparer.Ordinal)
    {
        "started", "ok", "failed", "cancelled", "denied", "timeout", "incomplete", "unconfirmed",
        "restart-required", "abnormal",
    };

    /// <summary>
    /// "none" is also the default Error of DiagnosticCounter and DiagnosticIncident.
    /// </summary>
    private static readonly HashSet<string> Errors = new(StringComparer.Ordinal)
    {
        "none", "io", "network", "timeout", "access", "invalid-data", "cancelled", "unexpected", "signature", "native",
    };

    /// <summary>
    /// NativeCode keeps only codes found here for the given kind, and machine-helper accepts the
    /// union of the MSI and Win32 sets.
    /// </summary>
    private static readonly HashSet<int> MsiCodes = [0, 1602, 1603, 1605, 1612, 1614, 1618, 1638, 1641, 3010];
    private static readonly HashSet<int> Win32Codes = [0, 2, 3, 5, 32, 80, 87, 112, 170, 183, 995, 1223];
    private static readonly HashSet<int> HttpCodes = [400, 401, 403, 405, 408, 409, 413, 415, 422, 429, 500, 502, 503, 504];

    internal static bool IsOperation(string? value) => value is not null && Operations.Contains(value);
    internal static bool IsOutcome(string? value) => value is not null && Outcomes.Contains(value);
    /// <summary>
    /// Unlike the two predicates above, an unknown or null error name is replaced, not rejected:
    /// both Error("disk") and Error(null) give "unexpected".
    /// </summary>
    internal static string Error(string? value) => value is not null && Errors.Contains(value) ? value : "unexpected";

    /// <summary>
    /// A recognized kind passes through unchanged. Null becomes "unknown" when a code comes with it
    /// and "none" otherwise, and any other string becomes "unknown". So NativeKind(null, 5) is
    /// "unknown" and NativeKind(null, null) is "none".
    /// </summary>
    internal static string NativeKind(string? value, int? code) => value switch
    {
        "none" or "msi" or "win32" or "http" or "machine-helper" or "unknown" => value,
        null when code is not null => "unknown",
        null => "none",
        _ => "unknown",
    };

    /// <summary>
    /// Expects a kind already normalized by NativeKind, and the kinds none and unknown never keep a
    /// code. For example, (5, "win32") returns 5, (5, "msi") returns null, and (404, "http")
    /// returns null because 404 is not listed.
    /// </summary>
    internal static int? NativeCode(int? value, string kind)
    {
        var valid = value is int code
            ? kind switch
            {
                "msi" => MsiCodes.Contains(code),
                "win32" => Win32Codes.Contains(code),
                "machine-helper" => MsiCodes.Contains(code) || Win32Codes.Contains(code),
                "http" => HttpCodes.Contains(code),
                _ => false,
            }
            : false;
        return valid ? value : null;
    }

    /// <summary>
    /// Any ReadPattern value other than the two named members, including an undefined cast value,
    /// maps to "unknown". ValidPattern accepts exactly the three strings this method can return.
    /// </summary>
    internal static string Pattern(ReadPattern value) => value switch
    {
        ReadPattern.Contiguous => "contiguous",
        ReadPattern.Noncontiguous => "noncontiguous",
        _ => "unknown",
    };

    internal static bool ValidPattern(string value) => value is "unknown" or "contiguous" or "noncontiguous";

    /// <summary>
    /// 23 characters is the length of "65535.65535.65535.65535", the longest string that can pass,
    /// so anything longer is skipped before splitting. For example, "1.2.3" and "1.2.3.70000" both
    /// fall back.
    /// </summary>
    internal static string Version(string? value, bool unknown = true)
    {
        if (value is { Length: <= 23 })
        {
            var parts = value.Split('.');
            // The ASCII-digit check rejects the signs and whitespace that TryParse's default
            // integer style would accept, and TryParse then limits each part to 0 through 65535.
            if (parts.Length == 4 && parts.All(p => p.Length > 0 && p.All(char.IsAsciiDigit) && ushort.TryParse(p, out _)))
                return value;
        }
        return unknown ? "unknown" : "0.0.0.0";
    }

    /// <summary>
    /// Returns the index of the first limit that the milliseconds fall below (0 to 6), 7 for 30 s
    /// or more, and 8 for null or negative. For example, 250 ms is not below 1, 10 or 100 but is
    /// below 1000, giving 3.
    /// </summary>
    internal static int Duration(TimeSpan? elapsed)
    {
        if (elapsed is null || elapsed.Value < TimeSpan.Zero)
            return 8;
        double value = elapsed.Value.TotalMilliseconds;
        for (var index = 0; index < DurationLimits.Length; index += 1)
            if (value < DurationLimits[index])
                return index;
        return 7;
    }

    /// <summary>
    /// Index 0 is kept for exactly zero bytes, so each limit's index is shifted up by one. For
    /// example, 5000 bytes is not below 4096 but is below 65536 (index 1), giving 2; 64 MiB or more
    /// gives 6.
    /// </summary>
    internal static int Size(long? bytes)
    {
        if (bytes is null or < 0)
            return 7;
        if (bytes == 0)
            return 0;
        for (var index = 0; index < SizeLimits.Length; index += 1)
            if (bytes < SizeLimits[index])
                return index + 1;
        return 6;
    }

    /// <summary>
    /// The first matching arm wins, so subclasses such as TaskCanceledException count as cancelled
    /// and FileNotFoundException as io. Every label returned is a member of Errors.
    /// </summary>
    internal static string Classify(Exception error) => error switch
    {
        OperationCanceledException => "cancelled",
        TimeoutException => "timeout",
        UnauthorizedAccessException => "access",
        System.Security.SecurityException => "access",
        System.Net.Http.HttpRequestException or System.Net.Sockets.SocketException => "network",
        JsonException or InvalidDataException => "invalid-data",
        IOException => "io",
        _ => "unexpected",
    };

    /// <summary>
    /// A fixed list of per-file and read-path operations plus diagnostics-send; an operation added
    /// to Operations is not frequent until it is also named here.
    /// </summary>
    internal static bool IsFrequent(string operation) => operation is
        "read" or "stat" or "lock" or "write" or "basic" or "space" or "unlock" or "length" or
        "serve-read" or "drive-read" or "serve-stat" or "serve-lock" or "serve-write" or "serve-basic" or "serve-space" or "serve-unlock" or "serve-length" or
        "drive-read-wait" or "serve-read-lane" or "serve-read-gate" or "read-admission" or "read-exchange" or "serve-read-native" or "diagnostics-send";

    /// <summary>
    /// True for a bad outcome regardless of timing, or for a listed operation that took 2 s or
    /// more. A null elapsed makes the lifted comparison false, so it can qualify only by outcome.
    /// For example, read ok in 2.5 s is an incident, while stat ok in 10 s is not, because stat is
    /// not listed.
    /// </summary>
    internal static bool IsIncident(string operation, string outcome, TimeSpan? elapsed) =>
        outcome is "failed" or "timeout" or "abnormal" or "incomplete" or "unconfirmed" ||
        (elapsed >= TimeSpan.FromSeconds(2) && operation is
            "read" or "open" or "list" or "write" or "flush" or "search" or
            "serve-read" or "drive-read" or "serve-open" or "serve-list" or "serve-write" or "serve-flush" or "serve-search" or
            "drive-read-wait" or "serve-read-lane" or "serve-read-gate" or "read-admission" or "read-exchange" or "serve-read-native");

    /// <summary>
    /// Exclusive upper bounds, in bytes (4 KiB to 64 MiB) and in milliseconds; they are read only
    /// inside methods, so declaring them after their users is harmless.
    /// </summary>
    private static readonly long[] SizeLimits = [4096, 65536, 1048576, 8388608, 67108864];
    private static readonly double[] DurationLimits = [1, 10, 100, 1000, 5000, 10000, 30000];
}

/// <summary>
/// BatchId defaults to a new GUID in 32 hex digits without hyphens for each instance, and Schema
/// defaults to 2.
/// </summary>
internal sealed class DiagnosticBatch
{
    public int Schema { get; set; } = 2;
    public string BatchId { get; set; } = Guid.NewGuid().ToString("N");
    public string AppVersion { get; set; } = "0.0.0.0";
    public string Component { get; set; } = "desktop";
    public string Windows { get; set; } = "windows";
    public string Dokany { get; set; } = "unknown";
    public string DokanySource { get; set; } = "unknown";
    public string DokanyState { get; set; } = "unknown";
    public string FromVersion { get; set; } = "unknown";
    public string ToVersion { get; set; } = "unknown";
    public string Day { get; set; } = "";
    public List<DiagnosticLoss> Losses { get; set; } = [];
    public List<DiagnosticCounter> Counters { get; set; } = [];
    public List<DiagnosticIncident> Incidents { get; set; } = [];
}

/// <summary>
/// Duration has nine slots and Size eight, one for each index that DiagnosticSchema.Duration (0 to
/// 8) and DiagnosticSchema.Size (0 to 7) can return.
/// </summary>
internal sealed class DiagnosticCounter
{
    public string Operation { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string Error { get; set; } = "none";
    public string NativeKind { get; set; } = "none";
    public int? NativeCode { get; set; }
    public string Pattern { get; set; } = "unknown";
    public int Count { get; set; }
    // 0-1 ms .. 1-5 s, 5-10 s, 10-30 s, >=30 s, unknown.
    public int[] Duration { get; set; } = new int[9];
    // 4 KiB, 64 KiB, 1 MiB, 8 MiB, 64 MiB.
    public int[] Size { get; set; } = new int[8];
}

/// <summary>
/// Holds single bucket indices instead of histograms. The defaults Duration 8 and Size 7 are the
/// indices those methods give for a missing or negative value.
/// </summary>
internal sealed class DiagnosticIncident
{
    public string Operation { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string Error { get; set; } = "none";
    public string NativeKind { get; set; } = "none";
    public int? NativeCode { get; set; }
    public string Pattern { get; set; } = "unknown";
    public int Duration { get; set; } = 8;
    public int Size { get; set; } = 7;
    public List<DiagnosticStage> Stages { get; set; } = [];
    public List<DiagnosticContext> Context { get; set; } = [];
}

internal sealed class DiagnosticStage
{
    public string Stage { get; set; } = "";
    public int Duration { get; set; }
}

internal sealed class DiagnosticLoss
{
    public int Count { get; set; }
    public string Unit { get; set; } = "";
    public string Reason { get; set; } = "";
}

internal sealed class DiagnosticContext
{
    public string Operation { get; set; } = "";
    public string Outcome { get; set; } = "";
    public int Age { get; set; }
}
