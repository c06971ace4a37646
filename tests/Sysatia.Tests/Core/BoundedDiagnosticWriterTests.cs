/*
 * Drives BoundedDiagnosticWriter with a hand-set clock through one over-full minute: long lines
 * are cut, a minute keeps only its first lines, and the next minute opens by counting those
 * dropped.
 */
using Sysatia.Core;

namespace Sysatia.Tests;

public sealed class BoundedDiagnosticWriterTests : IDisposable
{
    private readonly CoreFixture fixture = new();

    public void Dispose() => fixture.Dispose();

    private sealed class Clock : TimeProvider
    {
        public long Ticks;
        /// <summary>
        /// Timestamps are TimeSpan ticks, so adding to Ticks moves the clock by that span.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Ticks;
    }

    [Fact]
    public void ABurstIsCappedPerMinuteAndItsLossReportedNextMinute()
    {
        var clock = new Clock();
        using (var writer = BoundedDiagnosticWriter.Open(fixture.Root, clock))
        {
            writer.Write("début ");
            writer.WriteLine(new string('x', 2000));
            for (var line = 1; line < 70; line++) writer.WriteLine($"ligne {line}");
            clock.Ticks += TimeSpan.FromMinutes(1).Ticks;
            writer.Write("suite\r\nfin");
            writer.WriteLine();
        }

        var lines = File.ReadAllLines(Path.Combine(fixture.Root, "bounded-v1", "runtime-0.log"));
        // The first minute gets 70 lines: 64 are kept and 6 dropped, then come the notice, "suite"
        // and "fin".
        Assert.Equal(64 + 3, lines.Length);
        // The 6 characters of "début " plus 1018 x's make 1024 before the marker.
        Assert.Equal("début " + new string('x', 1024 - 6) + " [truncated]", lines[0]);
        Assert.Equal("ligne 63", lines[63]);
        Assert.EndsWith("diagnostics-suppressed; count=6", lines[64]);
        Assert.Equal(["suite", "fin"], lines[65..]);
    }
}
