/*
 * Tests the single-instance channel: AnswerOnce plays the running program, accepting one
 * connection on the pipe named from the settings path, reading one request and writing one answer.
 * A second launch hands its folder over this way, and a removal shutdown is refused while busy,
 * accepted, or passed over when nobody listens.
 */
using System.IO.Pipes;
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

/// <summary>The client of the running program's channel, against a small program side that answers once.</summary>
public sealed class DesktopActivationTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("sysatia-activation-").FullName;
    private string Settings => Path.Combine(root, "settings.json");

    public void Dispose() => Directory.Delete(root, true);

    private async Task<DesktopActivation.Request?> AnswerOnce(string reply)
    {
        // CurrentUserOnly restricts the pipe to the same user account.
        using var program = new NamedPipeServerStream(DesktopActivation.ChannelName(Settings), PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await program.WaitForConnectionAsync();
        var request = await DesktopActivation.Read<DesktopActivation.Request>(program, default);
        await DesktopActivation.Write(program, new DesktopActivation.Answer(reply), default);
        return request;
    }

    [Fact]
    public async Task ASecondLaunchHandsItsFolderToTheProgramOfItsOwnSettings()
    {
        // Started before the client, so the pipe is listening when Activate connects.
        var program = AnswerOnce("activated");

        Assert.Equal("activated", await DesktopActivation.Activate(Settings, @"C:\Photos"));
        Assert.Equal(new DesktopActivation.Request("activate", @"C:\Photos"), await program);
        // Another profile's settings name another channel; the same file in another case does not.
        Assert.NotEqual(DesktopActivation.ChannelName(Settings), DesktopActivation.ChannelName(Path.Combine(root, "autre", "settings.json")));
        Assert.Equal(DesktopActivation.ChannelName(Settings), DesktopActivation.ChannelName(Settings.ToUpperInvariant()));
    }

    [Fact]
    public async Task RemovalShutdownIsRefusedWhileBusyAndWaitsOnlyForARunningProgram()
    {
        var executable = Path.Combine(root, "Sysatia.exe");
        var busy = AnswerOnce("busy");
        // A busy answer turns into an IOException whose message mentions the action in progress,
        // and the request the program saw has kind quit-for-removal.
        var refusal = await Assert.ThrowsAsync<IOException>(() => DesktopActivation.RequestRemovalShutdown(Settings, executable));
        Assert.Contains("action en cours", refusal.Message);
        Assert.Equal("quit-for-removal", (await busy)!.Kind);

        // Accepted, with no process of that executable left: nothing to wait for.
        var accepted = AnswerOnce("accepted");
        await DesktopActivation.RequestRemovalShutdown(Settings, executable);
        await accepted;

        // No program listening.
        await DesktopActivation.RequestRemovalShutdown(Settings, executable);
    }
}
