/*
 * Exercises the diagnostics pipeline in a temporary folder: consent is stored beside a settings
 * path, a session records events into the diagnostics-v2 queue, and flushing uploads batches
 * through the Collector handler instead of the network. Test sessions run with background work
 * off, so nothing is persisted or sent until a test calls FlushAsync or CheckpointAsync. The tests
 * cover repeated events merging into counters, unknown operations reported as losses, refused
 * uploads staying queued, withdrawn consent purging the queue, strict reading of the consent file,
 * and the report left by a session that never ended.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Sysatia.Diagnostics;

namespace Sysatia.Tests;

public sealed class DiagnosticsTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("sysatia-diag-").FullName;
    private string Settings => Path.Combine(root, "settings.json");
    private string Queue => Path.Combine(root, "diagnostics-v2");

    public DiagnosticsTests()
    {
        // The folder is made by Windows ACL code on first use; here it exists beforehand.
        Directory.CreateDirectory(Queue);
    }

    // A disposed session still persists once in the background, so its folder may be in use.
    public void Dispose()
    {
        try { Directory.Delete(root, true); }
        catch (IOException) { }
    }

    /// <summary>
    /// Every test session uploads through the given collector, is always allowed to send, and does
    /// no background work.
    /// </summary>
    private DiagnosticSession Session(Collector collector) =>
        new(Settings, "1.2.3.4", "desktop", options: new DiagnosticSessionOptions { Handler = collector, BackgroundEnabled = false, CanSend = () => true });

    [Fact]
    public async Task ConsentedEventsAreQueuedSentAndRemovedOnceAccepted()
    {
        Assert.True(DiagnosticConsent.TrySetEnabled(Settings, true));
        var collector = new Collector();
        using var session = Session(collector);
        Assert.True(session.IsEnabled);

        // The two reads share operation, outcome and error, so they are expected to merge into one
        // counter with count 2; the unknown operation is not counted but becomes one loss with
        // reason invalid.
        session.Record("read", "ok", TimeSpan.FromMilliseconds(3), 4096, "none", null);
        session.Record("read", "ok", TimeSpan.FromMilliseconds(5), 4096, "none", null);
        session.Record("no-such-operation", "ok", null, null, "none", null);
        await session.FlushAsync();

        var sent = Assert.Single(collector.Bodies);
        using var batch = JsonDocument.Parse(sent);
        var counter = Assert.Single(batch.RootElement.GetProperty("counters").EnumerateArray());
        Assert.Equal("read", counter.GetProperty("operation").GetString());
        Assert.Equal(2, counter.GetProperty("count").GetInt32());
        var loss = Assert.Single(batch.RootElement.GetProperty("losses").EnumerateArray());
        Assert.Equal("invalid", loss.GetProperty("reason").GetString());
        // An accepted batch leaves no queued json file behind.
        Assert.Empty(Directory.GetFiles(Queue, "*.json"));
    }

    [Fact]
    public async Task RefusedUploadStaysQueuedAndWithdrawalPurgesIt()
    {
        Assert.True(DiagnosticConsent.TrySetEnabled(Settings, true));
        // The collector still keeps the body but answers 503, so the batch counts as not accepted.
        var collector = new Collector { Status = HttpStatusCode.ServiceUnavailable };
        using var session = Session(collector);
        session.Record("mount", "failed", null, null, "io", null);
        await session.FlushAsync();

        Assert.Single(collector.Bodies);
        // The refused batch stays in the queue as one json file for a later attempt.
        Assert.Single(Directory.GetFiles(Queue, "*.json"));

        // Withdrawing consent deletes the queued batch, and later records are dropped: Bodies
        // still holds only the first upload.
        Assert.True(DiagnosticConsent.TrySetEnabled(Settings, false));
        Assert.Empty(Directory.GetFiles(Queue, "*.json"));
        session.Record("mount", "failed", null, null, "io", null);
        await session.FlushAsync();
        Assert.Single(collector.Bodies);
    }

    [Fact]
    public void ConsentFileWithUnknownMembersReadsAsDisabled()
    {
        Assert.True(DiagnosticConsent.TrySetEnabled(Settings, true));
        // consent.state sits in the queue folder; adding a member it does not know must make
        // IsEnabled read the whole file as disabled rather than skip the extra member.
        var path = Path.Combine(Queue, "consent.state");
        var state = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllBytes(path))!;
        state["Extra"] = JsonDocument.Parse("1").RootElement;
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(state));

        Assert.False(DiagnosticConsent.IsEnabled(Settings));
    }

    [Fact]
    public async Task TheProgramsEventsAreKeptOnlyWithConsentAndNotSentWhileTransportIsOff()
    {
        // As the Desktop and the installer: DiagnosticEvents.Start, then the static calls.
        DiagnosticEvents.ConfigureTransport(false);
        try
        {
            // Without consent, Start returns a session whose records leave nothing in the queue
            // even after a checkpoint.
            var refused = DiagnosticEvents.Start(Settings, "1.2.3.4", "desktop");
            DiagnosticEvents.Record("mount", "ok");
            await refused.CheckpointAsync(TimeSpan.FromMilliseconds(500));
            Assert.Empty(Directory.GetFiles(Queue, "*.json"));

            Assert.True(DiagnosticConsent.TrySetEnabled(Settings, true));
            var session = DiagnosticEvents.Start(Settings, "1.2.3.4", "desktop");
            // The failure is expected to show up as a pairing counter with outcome failed and
            // error io.
            DiagnosticEvents.RecordFailure("pairing", new IOException("lost"));
            await session.CheckpointAsync(TimeSpan.FromMilliseconds(500));
            // With transport off, StopAsync leaves the batch queued on disk as one json file, and
            // no attempt.state file may remain.
            await DiagnosticEvents.StopAsync(TimeSpan.FromSeconds(3));

            var batch = JsonDocument.Parse(File.ReadAllBytes(Assert.Single(Directory.GetFiles(Queue, "*.json"))));
            var counter = batch.RootElement.GetProperty("counters").EnumerateArray().Single(c => c.GetProperty("operation").GetString() == "pairing");
            Assert.Equal("failed", counter.GetProperty("outcome").GetString());
            Assert.Equal("io", counter.GetProperty("error").GetString());
            Assert.False(File.Exists(Path.Combine(Queue, "attempt.state")));
        }
        finally { DiagnosticEvents.ConfigureTransport(true); }
    }

    [Fact]
    public async Task ASessionThatDidNotEndIsReportedAsAnUnconfirmedShutdown()
    {
        Assert.True(DiagnosticConsent.TrySetEnabled(Settings, true));
        var collector = new Collector();
        using (var crashed = Session(collector))
        {
            crashed.Record("mount", "ok", null, null, "none", null);
            // The checkpoint writes the running session's marker, a .session file whose name
            // starts with a generation followed by a dot.
            await crashed.CheckpointAsync(TimeSpan.FromMilliseconds(500));
            // The marker of a process that died stays on disk as it was while it ran.
            var marker = Assert.Single(Directory.GetFiles(Queue, "*.session"));
            // The copy keeps the generation but gets a new id, so it stands for another session of
            // that generation whose marker is left behind as a dead process would leave it.
            var generation = Path.GetFileName(marker).Split('.')[0];
            File.Copy(marker, Path.Combine(Queue, generation + "." + Guid.NewGuid().ToString("N") + ".session"));
        }

        // The next session is expected to find the leftover marker and upload a shutdown counter
        // with outcome unconfirmed.
        using var next = Session(collector);
        await next.FlushAsync();
        var sent = collector.Bodies.Select(body => JsonDocument.Parse(body).RootElement).Single(batch =>
            batch.GetProperty("counters").EnumerateArray().Any(c => c.GetProperty("operation").GetString() == "shutdown"));
        var counter = sent.GetProperty("counters").EnumerateArray().Single(c => c.GetProperty("operation").GetString() == "shutdown");
        Assert.Equal("unconfirmed", counter.GetProperty("outcome").GetString());
    }

    /// <summary>
    /// Plays the upload endpoint: keeps every request body and answers with the configured Status
    /// and a JSON reply accepting the batchId read from the request, so acceptance in these tests
    /// hinges only on Status.
    /// </summary>
    internal sealed class Collector : HttpMessageHandler
    {
        public List<byte[]> Bodies { get; } = [];
        public HttpStatusCode Status { get; init; } = HttpStatusCode.OK;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = await request.Content!.ReadAsByteArrayAsync(cancellationToken);
            Bodies.Add(body);
            // The reply names the same batchId as the request it answers.
            var batchId = JsonDocument.Parse(body).RootElement.GetProperty("batchId").GetString();
            var reply = JsonSerializer.Serialize(new { accepted = true, batchId });
            return new HttpResponseMessage(Status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
        }
    }
}
