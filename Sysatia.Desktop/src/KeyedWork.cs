namespace Sysatia.Desktop;

/// <summary>
/// Runs work on the thread pool, one job at a time for each key: a job given while another of the
/// same key is queued or running starts after it.
/// </summary>
internal sealed class KeyedWork<T> where T : notnull
{
    private readonly object gate = new();
    private readonly Dictionary<T, Task> last = [];
    private bool stopped;

    internal Task Run(T key, Action work)
    {
        lock (gate)
        {
            if (stopped) return Task.CompletedTask;
            var previous = last.GetValueOrDefault(key) ?? Task.CompletedTask;
            var job = previous.ContinueWith(_ => work(), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default);
            last[key] = job;
            // The key is forgotten once its last job ends, so finished keys are not kept alive.
            job.ContinueWith(_ => { lock (gate) if (last.GetValueOrDefault(key) == job) last.Remove(key); },
                TaskScheduler.Default);
            return job;
        }
    }

    /// <summary>Waits for the jobs to end; their failures went to the callers of Run.</summary>
    internal Task Stop()
    {
        lock (gate)
        {
            stopped = true;
            return Task.WhenAll(last.Values.Select(job => job.ContinueWith(_ => { }, TaskScheduler.Default)));
        }
    }
}
