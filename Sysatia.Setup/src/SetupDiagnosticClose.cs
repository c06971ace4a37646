/*
 * Keeps a window open on close until a diagnostic checkpoint task ends, then closes it again. The
 * session overload records a shutdown event and passes CheckpointAsync a 500 ms span.
 */
using Sysatia.Diagnostics;
using System.Windows;

namespace Sysatia.Setup;

internal static class SetupDiagnosticClose
{
    internal static void Attach(Window window, DiagnosticSession? session)
    {
        if (session is null)
        {
            return;
        }
        Attach(
            window,
            () => session.IsEnabled,
            () =>
            {
                DiagnosticEvents.Record("shutdown", "ok");
                return session.CheckpointAsync(TimeSpan.FromMilliseconds(500));
            });
    }

    internal static void Attach(Window window, Func<bool> enabled, Func<Task> checkpoint)
    {
        bool pending = false;
        bool finished = false;
        window.Closing += async (_, args) =>
        {
            if (args.Cancel || finished || !enabled())
            {
                return;
            }
            // Every close is cancelled while enabled and not yet finished; pending stops repeat
            // closes from starting a second checkpoint.
            args.Cancel = true;
            if (pending)
            {
                return;
            }
            pending = true;
            try
            {
                await checkpoint();
            }
            catch
            {
            }
            finally
            {
                finished = true;
                // Checkpoint failures are ignored; finished lets this queued Close pass through.
                _ = window.Dispatcher.BeginInvoke(window.Close);
            }
        };
    }
}
