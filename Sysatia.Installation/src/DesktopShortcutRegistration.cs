namespace Sysatia.Installation;

/// <summary>
/// The « Frérèche » shortcut on the account's desktop. A shortcut there that opens another
/// program is not ours and is never changed.
/// </summary>
internal static class DesktopShortcutRegistration
{
    private static string Location =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Frérèche.lnk");

    /// <summary>
    /// True when the shortcut opens this executable or the previous one, false when a previous
    /// version is installed without it, null when nothing is known.
    /// </summary>
    internal static bool? ChoiceDefault(string root, string executable, string? previous)
    {
        if (!File.Exists(Location)) return previous is null ? null : false;
        return Opens(ShellShortcut.Target(Location) ?? "", executable, previous) ? true : null;
    }

    /// <summary>
    /// Creates, retargets or removes the shortcut as desired; with no choice an existing shortcut
    /// of the previous version is moved to this one. Returns a warning when a foreign shortcut
    /// stands in the way.
    /// </summary>
    internal static Task<string?> ApplyDefault(string root, string executable, string? previous, bool? desired)
    {
        var exists = File.Exists(Location);
        if (exists && !Opens(ShellShortcut.Target(Location) ?? "", executable, previous))
            return Task.FromResult(desired == true
                ? "Un autre raccourci « Frérèche » est déjà sur le Bureau. Il est conservé."
                : null);
        if (desired == false)
        {
            if (exists) File.Delete(Location);
        }
        else if (desired == true || exists)
        {
            ShellShortcut.Save(Location, executable);
        }
        return Task.FromResult<string?>(null);
    }

    private static bool Opens(string target, string executable, string? previous) =>
        string.Equals(target, executable, StringComparison.OrdinalIgnoreCase) ||
        previous is not null && string.Equals(target, previous, StringComparison.OrdinalIgnoreCase);
}
