/*
 * Checks that SetupLaunchArguments.Parse reads the command lines the desktop app, the resume store
 * and the recovery bundle write, and refuses malformed ones. The hand-on tests parse an outer
 * command line, pass it through HandedOn or RemovalHandedOn, and parse the result again. This
 * shows what the inner setup keeps (update flag, resume id, removal flag), what it gains (nonce,
 * parent, container) and that it drops the wait process.
 */
using Sysatia.Installation;
using Sysatia.Setup;

namespace Sysatia.Tests.Setup;

public sealed class SetupLaunchTests
{
    /// <summary>
    /// 32 lowercase hex characters; an uppercase id and an all-zero id are both refused.
    /// </summary>
    private const string Id = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void DesktopUpdateNamesTheProgramToWaitFor()
    {
        // MainWindow.InstallSelectedUpdate: Arguments = "/UPDATE /WAITPID=" + Environment.ProcessId.
        var arguments = SetupLaunchArguments.Parse("/UPDATE /WAITPID=4242".Split(' '));

        Assert.True(arguments.Update);
        Assert.Equal(4242, arguments.WaitProcess);
        Assert.Null(arguments.Resume);
        Assert.Null(arguments.Nonce);
    }

    [Fact]
    public void RunEntryOfAnInterruptedInstallationResumesIt()
    {
        // The store uses temporary paths and fixed delegates for the user and the id, plus a
        // delegate that does nothing.
        var store = new InstallationResume.ResumeStore(Path.Combine(Path.GetTempPath(), "resume"), Path.GetTempPath(),
            () => "user", () => Id, (_, _) => { });
        var command = store.Command(Id);
        // The command begins with a quoted program path; slicing after the closing quote, found
        // from index 1, leaves only the arguments.
        var arguments = SetupLaunchArguments.Parse(
            command[(command.IndexOf('"', 1) + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries));

        Assert.Equal(Id, arguments.Resume);
        Assert.False(arguments.Update);
    }

    [Fact]
    public void RecoveryFinishesThePendingRemoval()
    {
        // MaintenanceRecoveryBundle.Command: "<recovery>\Uninstall.exe" /RESUMEREMOVAL.
        var arguments = SetupLaunchArguments.Parse(["/RESUMEREMOVAL"]);

        Assert.True(arguments.ResumeRemoval);
        Assert.False(arguments.Update);
        Assert.Null(arguments.Resume);
    }

    [Theory]
    [InlineData("/UPDATE /WAITPID=77", true, null)]
    [InlineData("/RESUMEINSTALL=" + Id, false, Id)]
    [InlineData("", false, null)]
    public void InstallerHandsItsWorkOnToTheSetupItStarts(string sent, bool update, string? resume)
    {
        var outer = SetupLaunchArguments.Parse(sent.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // HandedOn adds the nonce and parent; WaitProcess is null afterwards, even for the
        // /WAITPID=77 case.
        var inner = SetupLaunchArguments.Parse(outer.HandedOn("f00dfeed", "512"));

        Assert.Equal("f00dfeed", inner.Nonce);
        Assert.Equal("512", inner.Parent);
        Assert.Equal(update, inner.Update);
        Assert.Equal(resume, inner.Resume);
        Assert.Null(inner.WaitProcess);
    }

    [Theory]
    [InlineData("")]
    [InlineData("/RESUMEREMOVAL")]
    public void UninstallerHandsTheRemovalOnToItsTemporaryCopy(string sent)
    {
        // SetupProgram.HandOnRemoval starts the copied setup with the copy of Uninstall.exe.
        var outer = SetupLaunchArguments.Parse(sent.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // Only the removal flag and the container path carry over; no nonce is added.
        var inner = SetupLaunchArguments.Parse(outer.RemovalHandedOn(@"C:\Temp\Sysatia-1\Uninstall.exe"));

        Assert.Equal(@"C:\Temp\Sysatia-1\Uninstall.exe", inner.Container);
        Assert.Equal(outer.ResumeRemoval, inner.ResumeRemoval);
        Assert.False(inner.Update);
        Assert.Null(inner.Nonce);
    }

    [Theory]
    [InlineData("/UPDATE")]
    [InlineData("/UPDATE /WAITPID=0")]
    [InlineData("/RESUMEINSTALL=0123456789ABCDEF0123456789ABCDEF")]
    [InlineData("/RESUMEINSTALL=00000000000000000000000000000000")]
    [InlineData("--preparing f00dfeed 512 --resume-install 0123")]
    public void MalformedCommandsAreRefused(string sent)
    {
        // Refused: /UPDATE without a wait process, a zero process id, an uppercase or all-zero
        // resume id, and an internal hand-on form with a short id.
        Assert.Throws<ArgumentException>(() => SetupLaunchArguments.Parse(sent.Split(' ')));
    }
}
