/*
 * Turns protocol requests and responses into diagnostic events by sorting each result into an
 * outcome label and a native error category, with a byte count where one applies. Callers take a
 * timestamp with ReadStarted before an operation and pass it to Received afterwards. ReadStage
 * records one read stage with an elapsed time the caller supplies.
 */
using System.Diagnostics;
namespace Sysatia.Core;

/// <summary>Records diagnostic events for protocol operations.</summary>
internal static class OperationDiagnostics
{
 /// <summary>
 /// Returns zero instead of a timestamp unless the request is a read and diagnostic events are
 /// enabled.
 /// </summary>
 internal static long ReadStarted(Request request)
  =>request.Op is not "read"||!Diagnostics.DiagnosticEvents.IsEnabled?0:Stopwatch.GetTimestamp();

 internal static void ReadStage(
  string operation,TimeSpan elapsed,Diagnostics.DiagnosticStages stages,Response? response=null)
 {
  var error=response?.Error??0;
  var outcome=error switch{0=>"ok",5=>"denied",995 or 1223=>"cancelled",121 or 1460=>"timeout",_=>"failed"};
  var native=error switch{0=>"none",5=>"access",995 or 1223=>"cancelled",121 or 1460=>"timeout",53 or 64=>"network",_=>"native"};
  Diagnostics.DiagnosticEvents.Record(
   operation,outcome,elapsed,response?.Data?.LongLength,native,error>0?error:null,error==0?"none":"win32",
   stages:stages);
 }

 internal static void Received(Request request,Response response,long started,bool server=false,bool uncertain=false)
 {
  // Cancel requests map to an empty name and produce no event, as do operations the log reports as
  // unknown.
  var operation=request.Op is "peer-space"?"space":request.Op is "search-cancel" or "list-cancel"?"":DiagnosticLog.ProtocolOperation(request.Op);
  if(operation.Length==0||operation=="unknown")return;
  // An open counts as a mutation only when its mode is anything but Open, or when it asks for
  // delete on close.
  var mutation=request.Op is "write" or "flush" or "basic" or "close" or "rename" or "delete" or "length"||
   request.Op=="open"&&(request.Mode!=FileMode.Open||request.Options.HasFlag(FileOptions.DeleteOnClose));
  // A mutation flagged uncertain is labelled unconfirmed. So is a server-side mutation that ends
  // with 995, 121, 1460 or 64, but 1223 stays cancelled even then.
  var outcome=mutation&&uncertain?"unconfirmed":response.Error switch{
   0=>request.Op=="list"&&response.Flag||request.Op=="search"&&(response.Search?.Incomplete??false)?"incomplete":"ok",
   5=>"denied",995=>server&&mutation?"unconfirmed":"cancelled",
   1223=>"cancelled",121 or 1460=>server&&mutation?"unconfirmed":"timeout",
   64=>server&&mutation?"unconfirmed":"failed",
   _=>"failed"};
  var native=response.Error switch{0=>"none",5=>"access",995 or 1223=>"cancelled",
   121 or 1460=>"timeout",53 or 64=>"network",_=>"native"};
  // Byte counts are reported only for successful reads, writes, and stat or open results that are
  // not directories.
  var bytes=response.Error!=0?null:request.Op switch{"read"=>response.Data?.LongLength??null,"write"=>response.Value,"stat" or "open"=>response.Entry is{}entry&&!entry.Attributes.HasFlag(FileAttributes.Directory)?entry.Length:null,_=>(long?)null};
  Diagnostics.DiagnosticEvents.Record(
   server?"serve-"+operation:operation,outcome,Stopwatch.GetElapsedTime(started),bytes,native,
   response.Error is >0 and <=ushort.MaxValue?response.Error:null,response.Error==0?"none":"win32");
 }
}
