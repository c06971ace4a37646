using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using Sysatia.Installation;

namespace Sysatia.Setup;

/// <summary>
/// The start of Sysatia.Install.exe, and of Uninstall.exe, which opens the removal through it, or
/// hands it to a temporary copy of the setup, or of itself, started with --removal.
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
            removal |= arguments.Container is not null;
            SetupRelease release = SetupRelease.Read(removal);
            if (removal)
            {
                MaintenanceMsiDescriptor? msi = release.Current.MsiMaintenance;
                // A removal with its own window (the MSI's external UI) refuses to run from the
                // folders it removes, where Windows and recovery start Uninstall.exe; one without MSI
                // maintenance ends by removing the Uninstall.exe it checks (MaintenanceRegistration).
                if ((msi is null || msi.ExternalUiProtocol == 1) && arguments.Container is null)
                    return HandOnRemoval(release, msi?.Identity, arguments);
                RemovalWindow removalWindow = new(release.Manifest, arguments.Container ?? Environment.ProcessPath!, release.History,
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

    /// <summary>
    /// Uninstall.exe copies what the removal runs into a new temporary folder apart from the
    /// installation, as MaintenanceMsiExternalUi requires: the files of the maintenance catalogue in
    /// prepared-recovery\controller, where MaintenanceRecoveryContext also looks for them, and itself
    /// beside them, the copy that the removal checks and keeps as recovery's launcher. The copied
    /// setup shows the window; without MSI maintenance, the copy of Uninstall.exe shows it.
    /// This process ends at once: Windows removes the file it runs from at the end of the removal,
    /// and so does recovery's cleanup with its launcher. The folder stays in use until the removal
    /// ends; Windows' cleanup of temporary files removes it.
    /// </summary>
    private static int HandOnRemoval(SetupRelease release, MaintenanceMsiIdentity? identity,
        SetupLaunchArguments arguments)
    {
        string copy = Path.Combine(Path.GetTempPath(), "Sysatia-" + Guid.NewGuid().ToString("N"));
        string container = Path.Combine(copy, "Uninstall.exe");
        Directory.CreateDirectory(copy);
        File.Copy(Environment.ProcessPath!, container);
        string program = identity is null ? container : PrepareRuntime(release, identity, arguments, copy);
        ProcessStartInfo start = new(program) { UseShellExecute = false };
        foreach (string argument in arguments.RemovalHandedOn(container))
            start.ArgumentList.Add(argument);
        using Process removal = Process.Start(start) ?? throw new IOException("La désinstallation n’a pas démarré.");
        return 0;
    }

    /// <summary>
    /// Writes out the runtime of an MSI removal in copy\prepared-recovery\controller and gives its
    /// Sysatia.Install.exe.
    /// </summary>
    private static string PrepareRuntime(SetupRelease release, MaintenanceMsiIdentity identity,
        SetupLaunchArguments arguments, string copy)
    {
        PayloadManifest manifest = release.Manifest;
        string runtime = Path.Combine(copy, "prepared-recovery", "controller");
        // Where the release has recovery's authority, the window resumes a pending removal from
        // the runtime archive (MaintenanceRecoveryContext: copy\Recovery.Runtime.msi, whose folder is
        // controller), which a release build embeds in Uninstall.exe; without it, as below.
        using Stream? archive = Assembly.GetEntryAssembly()?.GetManifestResourceStream("Sysatia.Setup.Recovery.Runtime.msi");
        if (archive is not null && release.RecoveryAuthority is not null &&
            CandidateRemoval.CaptureRecovery(manifest, release.History, identity) is not null)
        {
            string written = Path.Combine(copy, "Recovery.Runtime.msi");
            using (FileStream output = File.Create(written))
                archive.CopyTo(output);
            Extract(written, Path.GetDirectoryName(runtime)!);
            return Path.Combine(runtime, "Sysatia.Install.exe");
        }
        string package, source;
        if (arguments.ResumeRemoval)
        {
            // Recovery's launcher lies beside its copy of the package, apart from the maintenance
            // it runs; once Windows has removed that, the package's own files stand for it.
            package = Path.Combine(AppContext.BaseDirectory, "Sysatia.Maintenance.msi");
            source = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Sysatia", "maintenance", manifest.Version);
            if (!Directory.Exists(source))
                source = Extract(package, Path.Combine(copy, "package"));
        }
        else
        {
            package = MaintenanceMsiController.InstalledCache(identity, true);
            source = AppContext.BaseDirectory;
        }
        foreach (PayloadFile file in MaintenanceMsiPackage.ReadInstalledCatalogue(package, identity).Files)
        {
            if (file.Path == "Uninstall.exe")
                continue;
            string relative = file.Path.Replace('/', Path.DirectorySeparatorChar);
            string target = Path.Combine(runtime, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(Path.Combine(source, relative), target);
        }
        return Path.Combine(runtime, "Sysatia.Install.exe");
    }

    /// <summary>
    /// The Windows Installer's administrative installation writes out a package's files without
    /// installing it; the catalogue's files lie in the folder of Sysatia.Install.exe.
    /// </summary>
    private static string Extract(string package, string image)
    {
        using Process msiexec = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                $"/a \"{package}\" /qn TARGETDIR=\"{image}\"") { UseShellExecute = false, CreateNoWindow = true }) ??
            throw new IOException("Windows n’a pas pu ouvrir la copie de reprise.");
        msiexec.WaitForExit();
        if (msiexec.ExitCode != 0)
            throw new IOException($"Windows n’a pas pu ouvrir la copie de reprise (Windows {msiexec.ExitCode}).");
        return Path.GetDirectoryName(
            Directory.EnumerateFiles(image, "Sysatia.Install.exe", SearchOption.AllDirectories).Single())!;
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
