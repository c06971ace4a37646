using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using Sysatia.Core;
using Sysatia.Diagnostics;
using Sysatia.Installation;
using Forms = System.Windows.Forms;

namespace Sysatia.Desktop;

/// <summary>
/// The start of Sysatia.exe, one program per Windows account: a second launch hands its folder to
/// the first through DesktopActivation's channel, which also answers the installer's quit request.
/// The program ends only through MainWindow.Quit.
/// </summary>
public sealed class App : Application
{
    private readonly CancellationTokenSource activationStop = new();
    private Task listening = Task.CompletedTask;
    private Task activations = Task.CompletedTask;
    private Mutex? instance;
    private Forms.NotifyIcon? tray;
    private MainWindow? window;
    private string channel = "";

    [STAThread]
    public static void Main() => new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();

    internal static void RecordLifecycle(string stage) =>
        Console.Error.WriteLine($"{DateTime.UtcNow:O} lifecycle; stage={stage}");

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var store = new ConfigurationStore(Path.Combine(ProfileUsage.DefaultDirectory, "settings.json"));
        var folder = e.Args.FirstOrDefault();
        channel = DesktopActivation.ChannelName(store.FilePath);
        instance = new Mutex(true, @"Global\" + channel, out var first);
        if (!first)
        {
            // A second launch only hands its folder, or the wish to see the window, to the first.
            if (await DesktopActivation.Activate(store.FilePath, folder) is null)
                MessageBox.Show("Frérèche est déjà ouvert pour ce compte Windows mais ne répond pas. Réessayez dans un instant.",
                    "Frérèche", MessageBoxButton.OK, MessageBoxImage.Information);
            instance.Dispose();
            instance = null;
            Shutdown();
            return;
        }
        Console.SetError(BoundedDiagnosticWriter.Open(Path.Combine(ProfileUsage.DefaultDirectory, "logs")));
        RecordLifecycle("start; pid=" + Environment.ProcessId);
        DispatcherUnhandledException += (_, args) =>
        {
            DiagnosticLog.Error(DiagnosticEvent.FatalUi, args.Exception);
            args.Handled = true;
            MessageBox.Show("Frérèche a rencontré une erreur inattendue et va se fermer. Vos fichiers restent où ils sont.",
                "Frérèche", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception error) DiagnosticLog.Error(DiagnosticEvent.FatalDomain, error);
            Console.Error.Flush();
        };
        DiagnosticEvents.Start(store.FilePath, DesktopRelease.ReadVersion(AppContext.BaseDirectory) ?? "unknown", "desktop");
        try
        {
            EnsureConfiguration(store);
            window = new MainWindow(new DesktopRuntime(store));
        }
        catch (Exception error)
        {
            DiagnosticLog.Error(DiagnosticEvent.Startup, error);
            MessageBox.Show(error is IOException or InvalidDataException ? error.Message : "Frérèche n'a pas pu démarrer.",
                "Frérèche", MessageBoxButton.OK, MessageBoxImage.Error);
            await DiagnosticEvents.StopAsync(TimeSpan.FromSeconds(3));
            Shutdown(1);
            return;
        }
        MainWindow = window;
        window.Show();
        tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "Frérèche",
            Visible = true,
        };
        tray.DoubleClick += (_, _) => window.RestoreWindow();
        tray.BalloonTipClicked += (_, _) => window.RestoreWindow();
        listening = Listen(activationStop.Token);
        Activate(folder);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        tray?.Dispose();
        instance?.ReleaseMutex();
        instance?.Dispose();
        RecordLifecycle("exit; code=" + e.ApplicationExitCode);
        Console.Error.Flush();
        base.OnExit(e);
    }

    /// <summary>A message near the clock, for a window that is hidden or minimised.</summary>
    internal void NotifyIncompleteListing() =>
        tray?.ShowBalloonTip(10_000, "Frérèche", "La liste d'un dossier partagé avec vous peut être incomplète. Ouvrez Frérèche pour le voir.",
            Forms.ToolTipIcon.Warning);

    /// <summary>Stops the channel and the activations under way, before the runtime is disposed.</summary>
    internal async Task StopActivation()
    {
        activationStop.Cancel();
        await listening;
        await activations;
    }

    /// <summary>
    /// At an account's first start no configuration holds a name and an identity yet (the installer
    /// may have written only its own choices): this computer's name and a new TLS identity, kept in
    /// the account's certificate store, are saved as the first revision.
    /// </summary>
    private static void EnsureConfiguration(ConfigurationStore store)
    {
        try { store.Read(); return; }
        catch (Exception error) when (error is FileNotFoundException or InvalidDataException) { }
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Frérèche", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(30));
        using var identity = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
        using var certificates = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        certificates.Open(OpenFlags.ReadWrite);
        certificates.Add(identity);
        try
        {
            // Revision 0 saves only where no configuration with a name is stored: a damaged one
            // throws again and stays as it is.
            store.Save(new HostConfiguration
            {
                Name = Environment.MachineName,
                CertificateThumbprint = identity.Thumbprint,
                Computers = [],
                Shares = [],
            }, 0);
        }
        catch
        {
            certificates.Remove(identity);
            throw;
        }
    }

    private async Task Listen(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(channel, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(stop);
                var request = await DesktopActivation.Read<DesktopActivation.Request>(pipe, stop);
                var reply = request?.Kind switch
                {
                    DesktopActivation.ActivateKind => ExternalActivation(request.Folder),
                    DesktopActivation.RemovalKind => window!.RequestQuitFromInstaller(true),
                    _ => "unknown",
                };
                await DesktopActivation.Write(pipe, new DesktopActivation.Answer(reply), stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
            {
                DiagnosticLog.Error(DiagnosticEvent.ActivationWindow, error);
                // A channel that cannot be opened is tried again a little later, not in a tight loop.
                try { await Task.Delay(TimeSpan.FromSeconds(1), stop); }
                catch (OperationCanceledException) { }
            }
        }
    }

    private string ExternalActivation(string? folder)
    {
        window!.PrepareExternalActivation(folder);
        Activate(folder);
        return "activated";
    }

    /// <summary>The folder opens in new share properties; without one, the tour may start.</summary>
    private void Activate(string? folder)
    {
        activations = Task.WhenAll(activations, Run());

        async Task Run()
        {
            try { await window!.ActivateRequest(folder, activationStop.Token); }
            catch (OperationCanceledException) when (activationStop.IsCancellationRequested) { }
            catch (Exception error)
            {
                DiagnosticLog.Error(DiagnosticEvent.ActivationWindow, error);
                MessageBox.Show(window!, error is IOException or ArgumentException or UnauthorizedAccessException
                    ? error.Message : "Ce dossier n'a pas pu être ouvert dans Frérèche.",
                    "Partager un dossier — Frérèche", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
