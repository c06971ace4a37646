/*
 * Decides when one folder's list of visible files has stayed unchanged long enough to count as a
 * visit. Callers pass each sampled frame to Observe, along with a consultation token captured
 * before the read. The window keeps the accepted content and, after three or more matching samples
 * spanning two seconds, returns a NoveltyVisit and resets. Any malformed frame is counted as
 * rejected and resets the window.
 */
namespace Sysatia.Desktop;

internal sealed record NoveltyVisibleFrame(
  string Folder,
  string View,
  string Geometry,
  long ForegroundEpoch,
  IReadOnlyList<string> Files,
  bool Complete);

internal sealed record NoveltyVisit(
  ReceivedNoveltyMonitor.Consultation Token,
  string[] Paths);

internal sealed class NoveltyVisitWindow
{
  internal const long DwellMilliseconds = 2000;
  /// <summary>
  /// A gap longer than this between samples restarts the dwell.
  /// </summary>
  internal const long MaximumGapMilliseconds = 1500;
  private ReceivedNoveltyMonitor.Consultation? token;
  private string? view;
  private string? geometry;
  private string[] files = [];
  private long epoch;
  private long started;
  private long last;
  private int samples;

  internal NoveltyVisit? Observe(
    ReceivedNoveltyMonitor.Consultation capturedBeforeRead,
    NoveltyVisibleFrame frame,
    long monotonicMilliseconds)
  {
    // Frames must be complete, belong to the token's folder (case ignored), and stay within size
    // limits, including at most 255 files.
    if (capturedBeforeRead is null || frame is null || !frame.Complete ||
      monotonicMilliseconds < 0 || frame.ForegroundEpoch < 0 ||
      string.IsNullOrEmpty(frame.View) || frame.View.Length > 256 ||
      string.IsNullOrEmpty(frame.Geometry) || frame.Geometry.Length > 32768 ||
      !string.Equals(frame.Folder, capturedBeforeRead.Folder,
        StringComparison.OrdinalIgnoreCase) || frame.Files is null ||
      frame.Files.Count > 255)
    {
      NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.FrameRejected);
      Reset();
      return null;
    }

    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (string path in frame.Files)
    {
      // Each entry must be a drive path such as C:\x, with no other colon, no forward slash and no
      // trailing backslash.
      if (string.IsNullOrEmpty(path) || path.Length > 2048 || path.Contains('/') ||
        path.EndsWith('\\') || path.Length < 4 || !char.IsAsciiLetter(path[0]) ||
        path[1] != ':' || path[2] != '\\' || path.IndexOf(':', 2) >= 0)
      {
        NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.FrameRejected);
        Reset();
        return null;
      }

      try
      {
        // GetFullPath must return the path unchanged, which rejects "." and ".." segments. The
        // parent must be exactly the frame's folder, and a repeated entry is rejected.
        if (!System.IO.Path.GetFullPath(path).Equals(path, StringComparison.OrdinalIgnoreCase) ||
          !string.Equals(System.IO.Path.GetDirectoryName(path), frame.Folder,
            StringComparison.OrdinalIgnoreCase) || !names.Add(path))
        {
          NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.FrameRejected);
          Reset();
          return null;
        }
      }
      catch (Exception exception) when (
        exception is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
      {
        NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.FrameRejected);
        Reset();
        return null;
      }
    }

    // Sorting means the order in which the frame lists its files does not affect the comparison.
    string[] ordered = names.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    // Time must move strictly forward, and any change of token, view, geometry, foreground epoch
    // or file set starts a new window.
    bool sameContent = token == capturedBeforeRead &&
      view == frame.View && geometry == frame.Geometry &&
      epoch == frame.ForegroundEpoch && monotonicMilliseconds > last &&
      monotonicMilliseconds - last <= MaximumGapMilliseconds &&
      files.AsSpan().SequenceEqual(ordered, StringComparer.OrdinalIgnoreCase);
    if (!sameContent)
    {
      // A change is counted only when it replaces an earlier window, not on the first frame.
      if (token is not null)
        NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.FrameChanged);
      token = capturedBeforeRead;
      view = frame.View;
      geometry = frame.Geometry;
      epoch = frame.ForegroundEpoch;
      started = monotonicMilliseconds;
      files = ordered;
      samples = 0;
    }

    last = monotonicMilliseconds;
    samples++;
    // Frames at 0, 1000 and 2000 ms give three samples spanning 2000 ms, so the third returns a
    // visit; two samples never do.
    if (samples < 3 || monotonicMilliseconds - started < DwellMilliseconds)
    {
      NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.DwellWaiting);
      return null;
    }

    NoveltyDiagnosticCounters.Shared.Record(NoveltyDiagnosticEvent.DwellReady);
    var result = new NoveltyVisit(
      capturedBeforeRead,
      new[] { frame.Folder }.Concat(files).ToArray());
    // Resetting means the next visit needs a full new dwell.
    Reset();
    return result;
  }

  internal void Reset()
  {
    token = null;
    view = geometry = null;
    files = [];
    samples = 0;
    epoch = started = last = 0;
  }
}
