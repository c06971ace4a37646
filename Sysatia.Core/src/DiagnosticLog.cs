namespace Sysatia.Core;

/// <summary>Local runtime log lines (standard error, bounded once BoundedDiagnosticWriter is installed).</summary>
public static class DiagnosticLog
{
    /// <summary>
    /// The names the file protocol answers to; anything else is reported as "unknown" so a peer
    /// cannot put arbitrary text into diagnostics.
    /// </summary>
    private static readonly HashSet<string> Operations = new(StringComparer.Ordinal)
    {
        "hello", "catalog", "select", "open", "stat", "list", "search", "read", "write", "flush",
        "length", "basic", "delete", "rename", "lock", "unlock", "space", "close",
    };

    /// <summary>Only the exception's type and HResult are written, never its message or paths.</summary>
    public static void Error(DiagnosticEvent kind, Exception error) =>
        Console.Error.WriteLine($"{DateTime.UtcNow:O} {kind}; reason={error.GetType().Name}; hresult={error.HResult:X8}");

    public static string ProtocolOperation(string? operation) =>
        operation is not null && Operations.Contains(operation) ? operation : "unknown";
}
