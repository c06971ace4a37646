using System.Text.Json;

namespace Sysatia.Installation;

/// <summary>
/// Remembers, per Dokany removal request, the Windows start during which the removal asked for a
/// restart. Once the computer has started again, the restart is observed and no longer needed.
/// </summary>
internal static class DokanyRestartObservation
{
    private sealed record Observation(DokanyRestartState State, string Boot);

    internal static bool Required(string request, int installerCode) => ObserveAt(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Sysatia"),
        request, installerCode, InstallationResumePlatform.Boot());

    internal static bool ObserveAt(string root, string request, int installerCode, string boot)
    {
        MachineClient.RequireDokanyRequest(request);
        // Only 3010, Windows Installer's "restart required", asks for a restart.
        if (installerCode != 3010) return false;
        var path = Path.Combine(root, $"dokany-restart-{request}.json");
        var seen = PayloadRemoval.Exists(path) ? InstallJournal.Read<Observation>(path) : null;
        if (seen is { State: DokanyRestartState.Required } && seen.Boot != boot)
            seen = new(DokanyRestartState.RestartObserved, seen.Boot);
        else if (seen is null)
            seen = new(DokanyRestartState.Required, boot);
        else return seen.State == DokanyRestartState.Required;
        InstallJournal.Write(path, seen);
        return seen.State == DokanyRestartState.Required;
    }
}
