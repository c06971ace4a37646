using System.Diagnostics;
using Sysatia.Diagnostics;

namespace Sysatia.Core;

public sealed partial class RemoteConnection
{
    /// <summary>ERROR_SEM_TIMEOUT, which the drive reports as an I/O timeout.</summary>
    internal const int ReplyTimeout = 121;

    /// <summary>
    /// Sends one request and waits for its reply within the connection's timeout. A reply returns
    /// the admission permit; a call given up by timeout or cancellation is abandoned instead
    /// (uncertain: its effect is unknown) and keeps the permit until the connection closes. A
    /// failed connection answers ProtocolFailure, and a request on an uncertain handle the
    /// invalid-handle error.
    /// </summary>
    private Response CallCore(Request request, CancellationToken cancellation, out bool uncertain)
    {
        uncertain = false;
        if (failed) return new Response { Error = ProtocolFailure };
        PendingCall call;
        try { call = SendCall(request, cancellation).GetAwaiter().GetResult(); }
        catch (UncertainHandleException) { return new Response { Error = 6 }; }
        catch (Exception) when (failed) { return new Response { Error = ProtocolFailure }; }
        var exchangeStarted = OperationDiagnostics.ReadStarted(request);
        bool answered;
        try { answered = call.Completion.Task.Wait(timeout, cancellation); }
        catch (OperationCanceledException)
        {
            uncertain = true;
            Abandon(call);
            throw;
        }
        if (!answered)
        {
            uncertain = true;
            Abandon(call);
            return new Response { Error = ReplyTimeout };
        }
        var response = call.Completion.Task.Result;
        call.Release();
        if (exchangeStarted != 0)
        {
            var exchanged = Stopwatch.GetElapsedTime(exchangeStarted);
            OperationDiagnostics.ReadStage("read-exchange", exchanged, new DiagnosticStages(RemoteExchange: exchanged), response);
        }
        // The token of the session this connection selected, offered later to replace it.
        if (request.Op == "select" && response.Error == 0)
            lock (state) selectedSessionToken = response.SessionToken;
        return response;
    }

    /// <summary>
    /// A reply that breaks the protocol ends the connection instead of reaching the drive: bad
    /// entries or identity tokens, or a success without the payload its operation promises.
    /// </summary>
    private static void ValidateResponse(Request request, Response response)
    {
        if (response.Error < 0 || !ValidIdentityToken(response.IdentityToken!) ||
            response.Entry is { } entry && !ValidEntry(entry) ||
            response.Entries is { } entries && !entries.All(ValidEntry) ||
            response.Error == 0 && !(request.Op switch
            {
                "open" => response.Handle > 0 && response.Entry is not null,
                "stat" => response.Entry is not null,
                "list" => response.Entries is not null && (response.ListComplete || response.ListToken is not null),
                "read" => response.Data is not null && response.Data.LongLength <= request.Length,
                "write" => response.Value >= 0 && response.Value <= (request.Data?.LongLength ?? 0),
                "search" => response.Search?.Hits is not null,
                _ => true
            }))
            throw new InvalidDataException("Invalid response");
    }
}
