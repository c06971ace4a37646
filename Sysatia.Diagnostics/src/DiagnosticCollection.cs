/*
 * Validates diagnostic batch files read from disk and checks the server's reply to a sent batch,
 * next to small state, marker and option types. Read works in stages: it rejects oversized or
 * reparse-point files, then checks the raw JSON for duplicate names and an exact property set at
 * every level, then deserializes and checks each field against fixed vocabularies, normalized
 * forms, a date window and count limits. Any failure, including any exception, returns null rather
 * than a partly valid batch. Accepted does the same kind of exact-shape check on a response body.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Sysatia.Diagnostics;
internal readonly record struct CollectionState(bool Active, string Epoch);
internal sealed class AttemptState { public string Day { get; set; } = ""; public int Count { get; set; } public string FinalAttemptDay { get; set; } = ""; public DateTimeOffset LastUtc { get; set; } }
internal sealed class DiagnosticSessionMarker { public int Schema { get; set; } public string AppVersion { get; set; } =""; public string Component { get; set; } =""; public string Windows { get; set; } =""; public string Dokany { get; set; } ="unknown"; public string DokanySource { get; set; } ="unknown"; public string DokanyState { get; set; } ="unknown"; public string FromVersion { get; set; } ="unknown"; public string ToVersion { get; set; } ="unknown"; public string Day { get; set; } =""; public bool NormalEnd { get; set; } }
/// <summary>
/// Clock, timestamp, elapsed-time and send-permission delegates can be swapped for tests; CanSend
/// reads DiagnosticEvents.TransportEnabled on each call rather than once.
/// </summary>
internal sealed class DiagnosticSessionOptions { internal HttpMessageHandler? Handler { get; init; } internal Func<DateTimeOffset> UtcNow { get; init; } = () => DateTimeOffset.UtcNow; internal Func<long> Timestamp { get; init; } = Stopwatch.GetTimestamp; internal Func<long,long,TimeSpan> Elapsed { get; init; } = Stopwatch.GetElapsedTime; internal Uri Endpoint { get; init; } = new("https://telemetry.example/v1/collect"); internal Func<bool> CanSend { get; init; } = () => DiagnosticEvents.TransportEnabled; internal bool BackgroundEnabled { get; init; } = true; internal TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(30); }

internal static class DiagnosticValidation {
 /// <summary>
 /// allowExpired skips only the day window. With today as the 10th of a month, days from the 4th
 /// through the 10th pass and the 3rd or 11th fail.
 /// </summary>
 internal static DiagnosticBatch? Read(string path, DateTime today, bool allowExpired=false){
  // Duplicate names are rejected before the property checks, since TryGetProperty would see only
  // one of two equal names. Properties needs the exact count and every listed name, so any extra
  // or missing key rejects the file.
  try { var info=new FileInfo(path); if(info.Length>DiagnosticSchema.MaximumBatchBytes || DiagnosticConsent.IsReparse(path)) return null; var bytes=File.ReadAllBytes(path); using var document=JsonDocument.Parse(bytes); var root=document.RootElement; if(!UniqueProperties(root) || !Properties(root,"schema","batchId","appVersion","component","windows","dokany","dokanySource","dokanyState","fromVersion","toVersion","day","losses","counters","incidents")) return null; foreach(var item in root.GetProperty("counters").EnumerateArray()) if(!Properties(item,"operation","outcome","error","nativeKind","nativeCode","pattern","count","duration","size")) return null; foreach(var item in root.GetProperty("incidents").EnumerateArray()){ if(!Properties(item,"operation","outcome","error","nativeKind","nativeCode","pattern","duration","size","stages","context")) return null; foreach(var stage in item.GetProperty("stages").EnumerateArray()) if(!Properties(stage,"stage","duration")) return null; foreach(var context in item.GetProperty("context").EnumerateArray()) if(!Properties(context,"operation","outcome","age")) return null; }
   foreach(var loss in root.GetProperty("losses").EnumerateArray()) if(!Properties(loss,"unit","reason","count")) return null;
   var batch=JsonSerializer.Deserialize<DiagnosticBatch>(bytes,DiagnosticSchema.Json);
   // BatchId must be 32 lowercase hex digits and must also end the file name after a dot, so a
   // renamed or copied file is rejected. Each version field must already equal its normalized
   // form. Losses are capped at 15, counters at 64 and incidents at 4.
   if(batch is null || batch.Schema!=2 || batch.BatchId.Length!=32 || !batch.BatchId.All(c=>char.IsAsciiDigit(c)||(c>='a'&&c<='f')) || !Guid.TryParseExact(batch.BatchId,"N",out _) || !Path.GetFileNameWithoutExtension(path).EndsWith("."+batch.BatchId,StringComparison.Ordinal) || batch.AppVersion!=DiagnosticSchema.Version(batch.AppVersion,false) || batch.FromVersion!=DiagnosticSchema.Version(batch.FromVersion,true) || batch.ToVersion!=DiagnosticSchema.Version(batch.ToVersion,true) || batch.Dokany!=DiagnosticSchema.Version(batch.Dokany,true) || batch.DokanySource is not ("unknown" or "driver-file") || batch.DokanyState is not ("unknown" or "available" or "unavailable" or "restart-required") || batch.Component is not ("desktop" or "installer" or "uninstaller") || batch.Windows is not ("windows" or "windows10" or "windows11") || !DateTime.TryParseExact(batch.Day,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var day) || (!allowExpired && (day>today || day<today.AddDays(-6))) || batch.Losses is null || batch.Losses.Count>15 || batch.Counters is null || batch.Incidents is null || batch.Counters.Count>64 || batch.Incidents.Count>4) return null;
   // Two counters with the same six-part identity would double count, so a repeat rejects the
   // whole batch.
   var identities=new HashSet<(string,string,string,string,int?,string)>();
   // Duration histograms have 9 buckets and size histograms 8, and each must sum to the counter's
   // count. With count 3, durations [1,2,0,0,0,0,0,0,0] pass, while a sum of 4 fails.
   foreach(var counter in batch.Counters){ if(counter is null || !Identity(counter.Operation,counter.Outcome,counter.Error,counter.NativeKind,counter.NativeCode,counter.Pattern) || !identities.Add((counter.Operation,counter.Outcome,counter.Error,counter.NativeKind,counter.NativeCode,counter.Pattern)) || counter.Count is <1 or >DiagnosticSchema.MaximumCount || !Histogram(counter.Duration,9,counter.Count) || !Histogram(counter.Size,8,counter.Count)) return null; }
   // Incident duration 0–8 and size 0–7 span the same indices as the nine and eight histogram
   // buckets. At most six stages are allowed, each name at most once.
   foreach(var incident in batch.Incidents){ if(incident is null || !Identity(incident.Operation,incident.Outcome,incident.Error,incident.NativeKind,incident.NativeCode,incident.Pattern) || incident.Duration is <0 or >8 || incident.Size is <0 or >7 || incident.Context is null || incident.Context.Count>32 || incident.Stages is null || incident.Stages.Count>6 || incident.Stages.Any(s=>s is null || s.Stage is not ("client-lease" or "client-admission" or "remote-exchange" or "owner-lane" or "owner-gate" or "owner-read") || s.Duration is <0 or >7) || incident.Stages.Select(s=>s.Stage).Distinct(StringComparer.Ordinal).Count()!=incident.Stages.Count) return null; foreach(var context in incident.Context) if(context is null || !DiagnosticSchema.IsOperation(context.Operation) || !DiagnosticSchema.IsOutcome(context.Outcome) || context.Age is <0 or >7) return null; }
   // Each unit and reason pair may appear only once, and each count must be at least 1.
   var losses=new HashSet<(string,string)>(); foreach(var loss in batch.Losses) if(loss is null || loss.Unit is not ("events" or "batches" or "examples") || loss.Reason is not ("invalid" or "capacity" or "expired" or "persistence" or "sampling") || loss.Count is <1 or >DiagnosticSchema.MaximumCount || !losses.Add((loss.Unit,loss.Reason))) return null;
   return batch;
  } catch { return null; }
 }
 /// <summary>
 /// Error and native code must already be in their normalized forms, with the native code
 /// normalized against its kind, so a value that normalization would change is refused.
 /// </summary>
 private static bool Identity(string operation,string outcome,string error,string nativeKind,int? native,string pattern) => DiagnosticSchema.IsOperation(operation) && DiagnosticSchema.IsOutcome(outcome) && error==DiagnosticSchema.Error(error) && nativeKind is "none" or "msi" or "win32" or "http" or "machine-helper" or "unknown" && native==DiagnosticSchema.NativeCode(native,nativeKind) && DiagnosticSchema.ValidPattern(pattern);
 /// <summary>
 /// Summing as long keeps many large buckets from overflowing int before they are compared with
 /// count.
 /// </summary>
 private static bool Histogram(int[]? values,int size,int count)=>values is not null && values.Length==size && values.All(v=>v>=0 && v<=DiagnosticSchema.MaximumCount) && values.Sum(v=>(long)v)==count;
 /// <summary>
 /// A non-object value fails immediately, so this also checks the element's kind.
 /// </summary>
 private static bool Properties(JsonElement value,params string[] names)=>value.ValueKind==JsonValueKind.Object && value.EnumerateObject().Count()==names.Length && names.All(n=>value.TryGetProperty(n,out _));
 /// <summary>
 /// Recurses through objects and arrays so a duplicate name at any depth is caught, and compares
 /// names ordinally, so case variants count as distinct.
 /// </summary>
 private static bool UniqueProperties(JsonElement element)
 {
  if (element.ValueKind == JsonValueKind.Object)
  {
   var names=new HashSet<string>(StringComparer.Ordinal);
   foreach(var item in element.EnumerateObject())
    if(!names.Add(item.Name) || !UniqueProperties(item.Value)) return false;
  }
  else if (element.ValueKind == JsonValueKind.Array)
   foreach(var item in element.EnumerateArray()) if(!UniqueProperties(item)) return false;
  return true;
 }
 /// <summary>
 /// The reply must be an object with exactly the two properties: accepted set to the JSON literal
 /// true, and batchId a string that matches ordinally. Malformed JSON returns false.
 /// </summary>
 internal static bool Accepted(ReadOnlySpan<byte> bytes,string batchId){ try { using var document=JsonDocument.Parse(bytes.ToArray()); var root=document.RootElement; return root.ValueKind==JsonValueKind.Object && UniqueProperties(root) && root.EnumerateObject().Count()==2 && root.TryGetProperty("accepted",out var accepted) && accepted.ValueKind==JsonValueKind.True && root.TryGetProperty("batchId",out var received) && received.ValueKind==JsonValueKind.String && received.GetString()==batchId; } catch { return false; } }
}

/// <summary>
/// Values are set explicitly, with Unknown as 0, the default for an unset field.
/// </summary>
public enum ReadPattern { Unknown = 0, Contiguous = 1, Noncontiguous = 2 }
