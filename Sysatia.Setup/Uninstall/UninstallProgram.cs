namespace Sysatia.Setup;

/// <summary>
/// Sysatia.Uninstall.exe, installed as maintenance\&lt;version&gt;\Uninstall.exe. Windows starts it
/// with no arguments to remove Frérèche; recovery starts it with /RESUMEREMOVAL to finish the
/// removal left pending. It opens the removal window of Sysatia.Install, which lies beside it, or,
/// for a removal with its own window, starts it from a temporary copy, and without MSI maintenance
/// starts a temporary copy of itself (SetupProgram.HandOnRemoval).
/// </summary>
internal static class UninstallProgram
{
    [STAThread]
    private static int Main(string[] args) => SetupProgram.Run(args, removal: true);
}
