/*
 * Counts novelty diagnostic events in a fixed array of slots and forwards some of them to the
 * shared diagnostic event recorder. It also writes a summary line of the non-zero counts at most
 * once per interval. Record increments slots without locking. FlushIfDue swaps each slot to zero
 * under the lock once the interval has passed, then writes outside the lock. The clock, wall time
 * and output sink are injected, and Shared binds them to the tick count, UTC time and standard
 * error.
 */
using System.Globalization;

namespace Sysatia.Desktop;

internal sealed class NoveltyDiagnosticCounters
{
  private const long IntervalMilliseconds = 60000;
  private const int MaximumSummaries = 1440;
  private readonly object gate = new();
  /// <summary>
  /// One slot per NoveltyDiagnosticEvent value, indexed by its integer value.
  /// </summary>
  private readonly long[] counts = new long[39];
  private readonly Func<long> monotonicMilliseconds;
  private readonly Func<DateTime> utcNow;
  private readonly Action<string> write;
  private long nextSummary;
  private int summaries;

  internal NoveltyDiagnosticCounters(Func<long> monotonicMilliseconds, Func<DateTime> utcNow, Action<string> write)
  {
    this.monotonicMilliseconds = monotonicMilliseconds;
    this.utcNow = utcNow;
    this.write = write;
    // The first summary comes no earlier than one interval after construction.
    nextSummary = monotonicMilliseconds() + IntervalMilliseconds;
  }

  internal static NoveltyDiagnosticCounters Shared { get; } = new(
    () => Environment.TickCount64,
    () => DateTime.UtcNow,
    line => Console.Error.WriteLine(line));

  internal void Record(NoveltyDiagnosticEvent value)
  {
    int index = (int)value;
    // The unsigned cast turns a negative index such as -1 into a huge value, so one test drops
    // both negative and too-large values.
    if ((uint)index >= (uint)counts.Length) return;
    Interlocked.Increment(ref counts[index]);
    switch (value)
    {
      case NoveltyDiagnosticEvent.ObserverStarted:
        Sysatia.Diagnostics.DiagnosticEvents.Record("novelty-observe", "started");
        break;
      case NoveltyDiagnosticEvent.DwellReady:
        Sysatia.Diagnostics.DiagnosticEvents.Record("novelty-observe", "ok");
        break;
      case NoveltyDiagnosticEvent.AckAccepted:
        Sysatia.Diagnostics.DiagnosticEvents.Record("novelty-ack", "ok");
        break;
      case NoveltyDiagnosticEvent.ObserverStartFailed:
      case NoveltyDiagnosticEvent.CacheWriteFailed:
      case NoveltyDiagnosticEvent.CacheDirectoryFailed:
      case NoveltyDiagnosticEvent.CacheHistoryFailed:
      case NoveltyDiagnosticEvent.CacheOverlayWriteFailed:
      case NoveltyDiagnosticEvent.CacheOverlayDeleteFailed:
      case NoveltyDiagnosticEvent.CacheLoopFailed:
        Sysatia.Diagnostics.DiagnosticEvents.Record("novelty-observe", "failed", error: "io");
        break;
    }
  }

  internal void FlushIfDue()
  {
    string? line = null;
    lock (gate)
    {
      long now = monotonicMilliseconds();
      // After 1440 summaries the counts keep growing but are never flushed again.
      if (now < nextSummary || summaries >= MaximumSummaries) return;
      // The next deadline counts from this flush, not from the previous deadline, so the schedule
      // drifts with late callers.
      nextSummary = now + IntervalMilliseconds;
      var parts = new List<string>();
      for (int index = 0; index < counts.Length; index++)
      {
        long count = Interlocked.Exchange(ref counts[index], 0);
        // Each printed count is capped, so 2,500,000 prints as 1000000, and slots are named by the
        // enum's text.
        if (count != 0) parts.Add($"{(NoveltyDiagnosticEvent)index}={Math.Min(count, 1000000L).ToString(CultureInfo.InvariantCulture)}");
      }
      // An interval with no events writes nothing and does not use up the summary quota.
      if (parts.Count == 0) return;
      summaries++;
      line = $"{utcNow().ToUniversalTime().ToString("yyyy-MM-ddTHH:mm'Z'", CultureInfo.InvariantCulture)} novelties-observe-v1; {string.Join("; ", parts)}";
    }
    // Writing after the lock is released keeps a slow sink from holding up other callers of
    // FlushIfDue.
    try { write(line); }
    catch
    {
      // Counters must not amplify a local diagnostics failure.
    }
  }
}
