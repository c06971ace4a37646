using System.Text;

namespace Sysatia.Core;

public sealed partial class BoundedDiagnosticWriter
{
    /// <summary>
    /// Each minute admits WindowRecords records and WindowBytes bytes; later records are counted
    /// and the count is written when the next window opens, so a burst cannot rotate away the
    /// history before it.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    private readonly StringBuilder pending = new();
    private bool pendingTruncated;

    /// <summary>
    /// A record is one line: text accumulates until a line feed or WriteLine, carriage returns are
    /// dropped, and a line beyond RecordCharacters is cut and marked.
    /// </summary>
    private void WriteCore(ReadOnlySpan<char> value, bool line)
    {
        lock (gate)
        {
            if (stopped) return;
            foreach (var character in value)
            {
                if (character == '\n') Complete();
                else if (character == '\r') continue;
                else if (pending.Length < RecordCharacters) pending.Append(character);
                else pendingTruncated = true;
            }
            if (line) Complete();
        }
    }

    private void Complete()
    {
        // A cut that splits a surrogate pair drops its first half.
        if (pendingTruncated && pending.Length > 0 && char.IsHighSurrogate(pending[^1])) pending.Length--;
        var record = pending.ToString() + (pendingTruncated ? Truncated : "") + NewLine;
        pending.Clear();
        pendingTruncated = false;
        try
        {
            var now = clock.GetTimestamp();
            if (clock.GetElapsedTime(windowStart, now) >= Window)
            {
                windowStart = now;
                records = 0;
                bytes = 0;
                if (suppressed != 0)
                {
                    Append(Encoding.UTF8.GetBytes($"{clock.GetUtcNow():O} diagnostics-suppressed; count={suppressed}{NewLine}"));
                    suppressed = 0;
                }
            }
            var encoded = Encoding.UTF8.GetBytes(record);
            if (records >= WindowRecords || bytes + encoded.Length > WindowBytes) Suppress();
            else Append(encoded);
        }
        // A writer that can no longer write stops for good rather than throw into its callers.
        catch (IOException) { Stop(); }
    }
}
