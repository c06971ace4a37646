/*
 * Drops stale asynchronous reads so that only the latest result is presented.
 */
namespace Sysatia.Desktop;

internal sealed class DialogPreparation
{
    private long generation;
    internal void Cancel() => generation++;
    internal async Task Read<T>(
        Func<Task<T>> read,
        Action<T> present)
    {
        var current = ++generation;
        var value = await read();
        // A later Read or Cancel changed generation, so this value is discarded.
        if (current == generation)
            present(value);
    }
}
