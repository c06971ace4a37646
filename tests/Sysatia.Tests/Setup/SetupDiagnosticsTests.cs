/*
 * Checks that a diagnostic session for the uninstaller sends its last batch when stopped, even
 * right after another session sent one. Both sessions share one settings file with consent enabled
 * and a collecting handler. Background sending is off, so batches leave only through FlushAsync
 * and StopAsync.
 */
using System.Text.Json;
using Sysatia.Diagnostics;

namespace Sysatia.Tests.Setup;

public sealed class SetupDiagnosticsTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("sysatia-setup-diag-").FullName;
    private string Settings => Path.Combine(root, "settings.json");

    /// <summary>
    /// The diagnostics-v2 folder is created beside the settings file before each test.
    /// </summary>
    public SetupDiagnosticsTests() => Directory.CreateDirectory(Path.Combine(root, "diagnostics-v2"));

    // A disposed session still persists once in the background, so its folder may be in use.
    public void Dispose()
    {
        try { Directory.Delete(root, true); }
        catch (IOException) { }
    }

    [Fact]
    public async Task RemovalSendsItsLastBatchWhenItStopsEvenRightAfterAnotherSend()
    {
        // Consent is written to the settings file first; the sessions read that file.
        Assert.True(DiagnosticConsent.TrySetEnabled(Settings, true));
        var collector = new DiagnosticsTests.Collector();
        var options = new DiagnosticSessionOptions { Handler = collector, BackgroundEnabled = false, CanSend = () => true };
        using (var desktop = new DiagnosticSession(Settings, "1.2.3.4", "desktop", options: options))
        {
            desktop.Record("shutdown", "ok", null, null, "none", null);
            await desktop.FlushAsync();
        }
        // The desktop flush produced exactly one body before the removal session starts.
        Assert.Single(collector.Bodies);

        // As RemovalWindow: started for the installed version, then the result and the stop.
        var removal = new DiagnosticSession(Settings, "1.2.3.4", "uninstaller", "1.2.3.4", options: options);
        removal.Record("uninstall", "started", null, null, "none", null);
        removal.Record("uninstall", "ok", TimeSpan.FromSeconds(4), null, "none", null);
        // Stopping, bounded at three seconds, must send the pending removal counters.
        await removal.StopAsync(TimeSpan.FromSeconds(3));

        Assert.Equal(2, collector.Bodies.Count);
        using var batch = JsonDocument.Parse(collector.Bodies[1]);
        Assert.Equal("uninstaller", batch.RootElement.GetProperty("component").GetString());
        // The outcomes are sorted descending ("started" before "ok"), so the check does not depend
        // on the order of the counters in the batch.
        Assert.Equal(["started", "ok"], batch.RootElement.GetProperty("counters").EnumerateArray()
            .Where(counter => counter.GetProperty("operation").GetString() == "uninstall")
            .Select(counter => counter.GetProperty("outcome").GetString()).Order().Reverse());
    }
}
