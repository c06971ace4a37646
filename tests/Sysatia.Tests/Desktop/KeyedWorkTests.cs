using System.Collections.Concurrent;
using Sysatia.Desktop;

namespace Sysatia.Tests.Desktop;

public sealed class KeyedWorkTests
{
    [Fact]
    public async Task JobsOfOneKeyRunInTurnAndStopWaitsForThem()
    {
        var work = new KeyedWork<string>();
        using var release = new ManualResetEventSlim();
        var done = new ConcurrentQueue<string>();
        var first = work.Run("salon", () => { release.Wait(); done.Enqueue("salon 1"); throw new IOException("coupure"); });
        var second = work.Run("salon", () => done.Enqueue("salon 2"));

        // Another key is not held up by the first.
        await work.Run("bureau", () => done.Enqueue("bureau"));
        Assert.Equal(["bureau"], done);
        Assert.False(second.IsCompleted);

        var stopped = work.Stop();
        var late = work.Run("salon", () => done.Enqueue("trop tard"));
        release.Set();
        // A failed job does not keep the next one of its key from running, nor Stop from ending.
        await stopped;
        await late;
        Assert.Equal(["bureau", "salon 1", "salon 2"], done);
        await Assert.ThrowsAsync<IOException>(() => first);
    }
}
