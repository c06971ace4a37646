using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Sysatia.Installation;

/// <summary>
/// The channel to the Frérèche running for this Windows account: a named pipe named after the
/// account's settings file, so each account has its own. A client writes one JSON line and the
/// program answers one: {"Kind":"activate","Folder":…} is answered "activated" once its window is
/// brought forward, {"Kind":"quit-for-removal"} "stopping", "accepted" or "busy".
/// </summary>
public static class DesktopActivation
{
    internal const string ActivateKind = "activate";
    internal const string RemovalKind = "quit-for-removal";
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromMinutes(1);

    internal sealed record Request(string Kind, string? Folder = null);
    internal sealed record Answer(string Reply);

    /// <summary>A digest of the settings file's full path, compared without case as Windows does.</summary>
    internal static string ChannelName(string settingsPath) => "Sysatia-" + Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(Path.GetFullPath(settingsPath).ToUpperInvariant())))[..32];

    /// <summary>
    /// Hands a launch's folder (or none) to the program already running; its answer, or null when
    /// none answers.
    /// </summary>
    public static Task<string?> Activate(string settingsPath, string? folder) =>
        Send(settingsPath, new(ActivateKind, folder));

    /// <summary>
    /// Asks the running program to quit before a removal and waits until the processes of this
    /// executable have ended. Nothing to do when no program listens; one busy with an action refuses.
    /// </summary>
    public static async Task RequestRemovalShutdown(string settingsPath, string executable)
    {
        var reply = await Send(settingsPath, new(RemovalKind));
        if (reply == "busy")
            throw new IOException("Frérèche termine une action en cours. Attendez qu’elle s’achève ou quittez Frérèche, puis réessayez.");
        if (reply is not ("stopping" or "accepted")) return;
        var path = Path.GetFullPath(executable);
        using var limit = new CancellationTokenSource(ExitTimeout);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
        {
            using (process)
            {
                string? file;
                try { file = process.MainModule?.FileName; }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException) { continue; }
                if (!string.Equals(file, path, StringComparison.OrdinalIgnoreCase)) continue;
                try { await process.WaitForExitAsync(limit.Token); }
                catch (OperationCanceledException)
                {
                    throw new IOException("Frérèche ne s’est pas encore fermé. Quittez-le avec « Quitter Frérèche », puis réessayez.");
                }
            }
        }
    }

    private static async Task<string?> Send(string settingsPath, Request request)
    {
        using var pipe = new NamedPipeClientStream(".", ChannelName(settingsPath), PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.ConnectAsync(ConnectTimeout, CancellationToken.None);
            using var limit = new CancellationTokenSource(AnswerTimeout);
            await Write(pipe, request, limit.Token);
            return (await Read<Answer>(pipe, limit.Token))?.Reply;
        }
        // No program listening, one that went away, or one that did not answer in time.
        catch (Exception error) when (error is TimeoutException or IOException or JsonException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>One message: a line of JSON.</summary>
    internal static async Task<T?> Read<T>(Stream pipe, CancellationToken cancellation)
    {
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
        return await reader.ReadLineAsync(cancellation) is { } line ? JsonSerializer.Deserialize<T>(line) : default;
    }

    internal static async Task Write<T>(Stream pipe, T message, CancellationToken cancellation)
    {
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + "\n"), cancellation);
        await pipe.FlushAsync(cancellation);
    }
}
