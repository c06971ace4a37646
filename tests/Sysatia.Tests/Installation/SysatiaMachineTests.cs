/*
 * Checks that the command line the installer's client writes for the elevated helper is the one
 * the helper parses, and that the reply the helper writes is one the installer accepts. Commands
 * go through MachineClient.Arguments and come back through MachineRequest.Read. Replies are
 * written by MachineAnswer into a MemoryStream, which is rewound and read by MachineReply.Read,
 * then settled by Finish with the process exit code. A reply is accepted only when it holds a
 * completion after its context, and the exit code must agree with it.
 */
using Sysatia.Installation;

namespace Sysatia.Tests.Installation;

/// <summary>
/// Sysatia.Machine.exe as the installer's client code starts it and reads its reply.
/// </summary>
public sealed class SysatiaMachineTests
{
    /// <summary>
    /// Appended after every client-built command line; its value comes back as the last field of
    /// the parsed MachineRequest. Leaving it out makes Read throw.
    /// </summary>
    private const string Reply = "--reply=Sysatia.Machine.test";

    [Fact]
    public void CommandLineIsReadAsTheClientWritesIt()
    {
        string request = Guid.NewGuid().ToString("N");
        Assert.Equal(new MachineRequest(MachineOperation.RemoveDokany, false, null, false, request, true, "Sysatia.Machine.test"),
            MachineRequest.Read([.. MachineClient.Arguments(MachineOperation.RemoveDokany, false, null, false, request, true), Reply]));
        Assert.Equal(new MachineRequest(MachineOperation.Prepare, true, 48732, true, null, false, "Sysatia.Machine.test"),
            MachineRequest.Read([.. MachineClient.Arguments(MachineOperation.Prepare, true, 48732, true, null, false), Reply]));
        // Each hand-written line below differs from anything Arguments produces, whether by order,
        // a zero-padded port, a request id on Probe, or a missing reply name, and each must throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => MachineRequest.Read(["Prepare", "--server-port=48732", "--consent", Reply]));
        Assert.Throws<ArgumentException>(() => MachineRequest.Read(["Prepare", "--consent", "--server-port=048732", Reply]));
        Assert.Throws<ArgumentException>(() => MachineRequest.Read(["Probe", "--request=" + request, Reply]));
        Assert.Throws<ArgumentException>(() => MachineRequest.Read(["Probe", "--consent"]));
    }

    [Fact]
    public async Task ReceiptIsTheOneTheInstallerAccepts()
    {
        string request = Guid.NewGuid().ToString("N");
        // The delegate plays the helper in-process. It takes the helper path, hash, operation and
        // request id, writes a context and a completion into a memory pipe, rewinds it and reads
        // it back as the installer does.
        WindowsInstallationSystem system = new(null, async (helper, hash, operation, requested) =>
        {
            // The helper reads the command line a direct removal run writes for what it was handed.
            MachineRequest removal = MachineRequest.Read([.. MachineClient.Arguments(operation, false, null, false, requested, true), Reply]);
            using MemoryStream pipe = new();
            MachineAnswer answer = new(pipe);
            await answer.Context(MachineClientTests.Owner, MachineClientTests.LocalAppData);
            // The status 3010 matches the exit code later passed to Finish, so the reply and the
            // exit code agree.
            await answer.Complete(removal, new(3010, nameof(DokanyRemovalStatus.AcceptedRestartRequired), 3010));
            pipe.Position = 0;
            return (await MachineReply.Read(pipe, MachineClientTests.Owner, MachineClientTests.LocalAppData)).Finish(3010);
        });

        // Helper path, a 64-character hash argument, the helper version and the request id.
        DokanyRemovalResult result = await system.RemoveDokany("helper-0.exe", new string('A', 64), MachineHelper.Version, request, 2);

        // Both the status name and the 3010 code from the completion come through to the result.
        Assert.Equal(new DokanyRemovalResult(DokanyRemovalStatus.AcceptedRestartRequired, 3010), result);
    }

    [Fact]
    public async Task OperationNeedingWindowsAnswersWithAnErrorLine()
    {
        using MemoryStream pipe = new();

        // The helper is handed a Remove request, answers it with an error line in the pipe, and
        // returns a non-zero code.
        int code = await MachineHelper.Answer([.. MachineClient.Arguments(MachineOperation.Remove, false, null, false, null, false), Reply], pipe);

        pipe.Position = 0;
        MachineReply reply = await MachineReply.Read(pipe, MachineClientTests.Owner, MachineClientTests.LocalAppData);
        Assert.True(reply.Error);
        Assert.NotEqual(0, code);
        Assert.Throws<IOException>(() => reply.Finish(code));
    }

    [Fact]
    public async Task AHelperThatStopsBeforeItsCompletionIsRefused()
    {
        using MemoryStream pipe = new();
        // Only the context is written and no completion follows, so Complete is false and Finish
        // throws even with exit code 0.
        await new MachineAnswer(pipe).Context(MachineClientTests.Owner, MachineClientTests.LocalAppData);

        pipe.Position = 0;
        MachineReply reply = await MachineReply.Read(pipe, MachineClientTests.Owner, MachineClientTests.LocalAppData);
        Assert.False(reply.Complete);
        Assert.Throws<IOException>(() => reply.Finish(0));
    }
}
