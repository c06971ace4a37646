/*
 * Checks DialogPreparation, which hands a read's result to its callback only if no later Read or
 * Cancel came first. The slow first read finishes after the second, so its value 1 is dropped. The
 * third read is cancelled before it finishes, so its value 3 is dropped too.
 */
using Sysatia.Desktop;

namespace Sysatia.Tests.Desktop;

public sealed class DialogPreparationTests
{
    [Fact]
    public async Task OnlyTheLatestReadIsPresentedAndCancelDropsIt()
    {
        var preparation = new DialogPreparation();
        var shown = new List<int>();
        var slow = new TaskCompletionSource<int>();

        var first = preparation.Read(() => slow.Task, shown.Add);
        await preparation.Read(() => Task.FromResult(2), shown.Add);
        slow.SetResult(1);
        await first;
        Assert.Equal([2], shown);

        var cancelled = new TaskCompletionSource<int>();
        var third = preparation.Read(() => cancelled.Task, shown.Add);
        preparation.Cancel();
        cancelled.SetResult(3);
        await third;
        Assert.Equal([2], shown);
    }
}
