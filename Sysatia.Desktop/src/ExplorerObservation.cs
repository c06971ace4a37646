using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Sysatia.Desktop;

/// <summary>A running observer of what Explorer shows, asked one observation at a time.</summary>
internal interface IExplorerObservationSession : IDisposable
{
  bool IsClosed { get; }

  /// <summary>
  /// Asks which folder under one of the roots the foreground Explorer window of the session shows,
  /// or, once a folder is given, what it shows of that folder; null when no answer came.
  /// </summary>
  Task<ExplorerObservationMessage?> ObserveAsync(uint session, IReadOnlyList<string> roots, string? folder, CancellationToken cancellation);
}

/// <summary>
/// The observer's answer: "found" names the folder shown, "ok" adds the frame of what is shown of
/// it, "skip" says why nothing was read.
/// </summary>
internal sealed record ExplorerObservationMessage(string Status, string Folder, NoveltyVisibleFrame? Frame, string? SkipReason);

/// <summary>
/// The observer process, Explorer's side of the novelty markers, installed beside Sysatia.exe and
/// not part of this repository. Each request and each reply is one line of JSON on its standard
/// input and output; a reply that is late, missing or malformed closes the session.
/// </summary>
internal sealed class ExplorerObservationProcess : IExplorerObservationSession
{
  internal const string FileName = "Sysatia.ExplorerObservation.exe";
  private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(5);
  private static readonly JsonSerializerOptions Json = new()
  {
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
  };
  private readonly Process process;
  private readonly SemaphoreSlim exchange = new(1, 1);
  private volatile bool closed;

  private ExplorerObservationProcess(Process process) => this.process = process;

  private sealed record Query(uint Session, IReadOnlyList<string> Roots, string? Folder);

  /// <summary>Starts the observer installed beside Sysatia.exe; null when none is installed or it cannot start.</summary>
  internal static IExplorerObservationSession? TryStart()
  {
    var path = Path.Combine(AppContext.BaseDirectory, FileName);
    if (!File.Exists(path)) return null;
    try
    {
      var process = Process.Start(new ProcessStartInfo(path)
      {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        StandardInputEncoding = new UTF8Encoding(false),
        StandardOutputEncoding = new UTF8Encoding(false),
      });
      return process is null ? null : new ExplorerObservationProcess(process);
    }
    catch (Exception exception) when (exception is Win32Exception or IOException or InvalidOperationException)
    {
      return null;
    }
  }

  public bool IsClosed
  {
    get
    {
      try { return closed || process.HasExited; }
      catch (InvalidOperationException) { return true; }
    }
  }

  public async Task<ExplorerObservationMessage?> ObserveAsync(uint session, IReadOnlyList<string> roots, string? folder, CancellationToken cancellation)
  {
    await exchange.WaitAsync(cancellation).ConfigureAwait(false);
    using var reply = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
    reply.CancelAfter(ReplyTimeout);
    try
    {
      await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new Query(session, roots, folder)).AsMemory(), reply.Token).ConfigureAwait(false);
      await process.StandardInput.FlushAsync(reply.Token).ConfigureAwait(false);
      var line = await process.StandardOutput.ReadLineAsync(reply.Token).ConfigureAwait(false);
      if (line is null) { closed = true; return null; }
      return JsonSerializer.Deserialize<ExplorerObservationMessage>(line, Json) ?? throw new JsonException();
    }
    catch (Exception exception) when (exception is IOException or JsonException or ObjectDisposedException or InvalidOperationException ||
      exception is OperationCanceledException && !cancellation.IsCancellationRequested)
    {
      // The exchange is out of step once a reply is lost, so the session ends here.
      closed = true;
      return null;
    }
    catch (OperationCanceledException)
    {
      closed = true;
      throw;
    }
    finally
    {
      exchange.Release();
    }
  }

  public void Dispose()
  {
    closed = true;
    try
    {
      // Closing its input lets the observer end by itself; one that does not is ended.
      process.StandardInput.Close();
      if (!process.WaitForExit(1000)) process.Kill();
    }
    catch (Exception exception) when (exception is IOException or InvalidOperationException or Win32Exception or NotSupportedException) { }
    finally
    {
      process.Dispose();
    }
  }
}
