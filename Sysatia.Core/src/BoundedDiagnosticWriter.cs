/*
 * Keeps runtime diagnostics in a ring of four fixed-size files under a bounded-v1 subdirectory
 * instead of letting one log grow. Open picks the most recently written non-empty segment, and the
 * constructor resumes at its end. Append moves to the next segment, emptying it first, when a
 * write would pass 512 KiB. Every Write and WriteLine overload passes its text to WriteCore, with
 * true only from the WriteLine forms. Flush, Dispose and Stop share the gate lock and the stopped
 * flag, and once stopped, Flush does nothing.
 */
using System.Text;

namespace Sysatia.Core;

/// <summary>Bounded diagnostics: four 512 KiB segments replace unbounded runtime.log growth.</summary>
public sealed partial class BoundedDiagnosticWriter : TextWriter
{
    internal const int SegmentCount = 4;
    internal const int SegmentBytes = 512 * 1024;
    internal const int WindowBytes = 32 * 1024;
    internal const int WindowRecords = 64;
    internal const int RecordCharacters = 1024;
    private const string Truncated = " [truncated]";
    /// <summary>
    /// One stream per segment; current indexes the one being appended to and wraps modulo
    /// SegmentCount.
    /// </summary>
    private readonly FileStream[] segments;
    private readonly TimeProvider clock;
    private readonly object gate = new();
    private int current, records, bytes;
    private long windowStart, suppressed;
    private bool stopped;
    internal BoundedDiagnosticWriter(FileStream[] segments, int current, TimeProvider clock)
    {
        this.segments = segments;
        this.current = current;
        this.clock = clock;
        windowStart = clock.GetTimestamp();
        // Seeking to the end makes a restart continue the newest segment rather than overwrite it.
        segments[current].Position = segments[current].Length;
    }
    public override Encoding Encoding => Encoding.UTF8;
    public static TextWriter Open(string logsDirectory) => Open(logsDirectory, TimeProvider.System);
    internal static TextWriter Open(string logsDirectory, TimeProvider clock)
    {
        var opened = new List<FileStream>();
        try
        {
            var directory = Path.Combine(logsDirectory, "bounded-v1");
            Directory.CreateDirectory(directory);
            // Reparse points such as symbolic links or junctions are refused for the directory
            // here and for each segment file below.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("An ordinary diagnostic directory is required.");
            var current = 0;
            var newest = DateTime.MinValue;
            for (var index = 0; index < SegmentCount; index++)
            {
                var path = Path.Combine(directory, $"runtime-{index}.log");
                if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("An ordinary diagnostic file is required.");
                // FileShare.Read lets other processes read the logs while this writer keeps them
                // open.
                var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                opened.Add(stream);
                // A segment over the size limit fails the open, which the catch turns into the
                // null writer.
                if (stream.Length > SegmentBytes) throw new IOException("Unexpected diagnostic file size.");
                var writeTime = File.GetLastWriteTimeUtc(path);
                // Empty segments never become current; if every segment is empty, writing starts
                // at segment 0.
                if (stream.Length != 0 && writeTime > newest)
                {
                    current = index;
                    newest = writeTime;
                }
            }
            return new BoundedDiagnosticWriter(opened.ToArray(), current, clock);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Any I/O, access or security failure closes the streams opened so far and returns
            // TextWriter.Null, so later writes are discarded instead of throwing.
            foreach (var stream in opened) CloseQuietly(stream);
            return TextWriter.Null;
        }
    }

    /// <summary>
    /// new(in value) wraps the single char as a one-element span without allocating.
    /// </summary>
    public override void Write(char value) => WriteCore(new(in value), false);
    public override void Write(string? value) { if (value is not null) WriteCore(value.AsSpan(), false); }
    public override void Write(ReadOnlySpan<char> value) => WriteCore(value, false);
    public override void Write(char[] buffer, int index, int count) => WriteCore(buffer.AsSpan(index, count), false);
    public override void WriteLine() => WriteCore(default, true);
    /// <summary>
    /// A null string becomes an empty span here, so WriteLine(null) still reaches WriteCore,
    /// whereas Write(null) is ignored.
    /// </summary>
    public override void WriteLine(string? value) => WriteCore(value.AsSpan(), true);
    public override void WriteLine(ReadOnlySpan<char> value) => WriteCore(value, true);
    public override void WriteLine(char[] buffer, int index, int count) => WriteCore(buffer.AsSpan(index, count), true);

    /// <summary>
    /// The counter saturates at long.MaxValue rather than wrapping negative.
    /// </summary>
    private void Suppress() { if (suppressed < long.MaxValue) suppressed++; }

    private void Append(ReadOnlySpan<byte> value)
    {
        // Example: at position 524000, a 300-byte record gives 524300 > 524288, so writing moves
        // to the next segment, wrapping 3 to 0, which is truncated first.
        if (segments[current].Position + value.Length > SegmentBytes)
        {
            current = (current + 1) % SegmentCount;
            segments[current].SetLength(0);
            segments[current].Position = 0;
        }
        segments[current].Write(value);
        // Flush here intentionally: Windows diagnostics prefer write-through visibility
        // over throughput because a crash, reboot or power loss can discard a queue.
        segments[current].Flush();
        // records and bytes grow by one and by the byte length for each appended chunk.
        records++;
        bytes += value.Length;
    }

    public override void Flush()
    {
        lock (gate)
        {
            if (stopped) return;
            // An IOException while flushing stops the writer and closes every segment.
            try { segments[current].Flush(); }
            catch (IOException) { Stop(); }
        }
    }
    protected override void Dispose(bool disposing)
    {
        // Only the disposing path takes the lock and closes the streams.
        if (disposing) lock (gate) Stop();
        base.Dispose(disposing);
    }
    private void Stop()
    {
        stopped = true;
        foreach (var stream in segments) CloseQuietly(stream);
    }
    /// <summary>
    /// Only IOException is swallowed; other exceptions from Dispose propagate.
    /// </summary>
    private static void CloseQuietly(FileStream stream) { try { stream.Dispose(); } catch (IOException) { } }
}
