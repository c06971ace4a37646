using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using Sysatia.Installation;

namespace Sysatia.Setup;

/// <summary>
/// The start of Sysatia.Install.exe, and of Uninstall.exe, which opens the removal through it.
/// </summary>
internal static class SetupProgram
{
    [STAThread]
    private static int Main(string[] args) => Run(args, removal: false);

    internal static int Run(string[] args, bool removal)
    {
        Application application = new() { ShutdownMode = ShutdownMode.OnMainWindowClose };
        try
        {
            SetupLaunchArguments arguments = SetupLaunchArguments.Parse(args);
            SetupRelease release = SetupRelease.Read(removal);
            if (removal)
            {
                MaintenanceMsiDescriptor? msi = release.Current.MsiMaintenance;
                RemovalWindow removalWindow = new(release.Manifest, Environment.ProcessPath!, release.History,
                    release.Broker, msi?.Identity, null, msi?.ExternalUiProtocol == 1, arguments.ResumeRemoval,
                    release.RecoveryAuthority);
                application.Run(removalWindow);
                return removalWindow.ExitCode;
            }
            // The signed installer that the user, Desktop or the Run entry starts hands the work to
            // a setup of its own: a resume binds to the installer that started the setup
            // (InstallationResumePlatform.ParentExecutable), which must stay open until it ends.
            if (arguments.Nonce is null)
                return HandOn(arguments);
            InstallationResumeChoice? resume = null;
            if (arguments.Resume is { } id)
            {
                resume = InstallationResume.Claim(release.Manifest, id, DistributionTerms.Digest());
                // Nothing to resume: the receipt is used up, or this Windows session is the one
                // that was interrupted.
                if (resume is null)
                    return 0;
            }
            InstallerWindow window = new(null, arguments.Update || resume?.Update == true, resume, null, true);
            application.Run(window);
            return window.ExitCode;
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "Frérèche", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }

    private static int HandOn(SetupLaunchArguments arguments)
    {
        if (arguments.WaitProcess is { } waited)
        {
            // Desktop quits once it has started the update; an id already gone needs no wait.
            try
            {
                using Process desktop = Process.GetProcessById(waited);
                desktop.WaitForExit();
            }
            catch (ArgumentException)
            {
            }
        }
        ProcessStartInfo start = new(Environment.ProcessPath!) { UseShellExecute = false };
        foreach (string argument in arguments.HandedOn(Guid.NewGuid().ToString("N"),
                     Environment.ProcessId.ToString(CultureInfo.InvariantCulture)))
            start.ArgumentList.Add(argument);
        using Process setup = Process.Start(start) ?? throw new IOException("L’installateur n’a pas démarré.");
        setup.WaitForExit();
        return setup.ExitCode;
    }
}
