using Microsoft.Win32;

namespace Sysatia.Installation;

/// <summary>
/// Starting the program with the Windows session: one value in the account's Run key that starts
/// the executable, with the choice also recorded as StartWithWindows in the settings file so that
/// a choice to not start is known too.
/// </summary>
public static class StartupRegistration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string RegistrationName = "Sysatia";

    internal static string Command(string executable) => "\"" + Path.GetFullPath(executable) + "\"";

    /// <summary>
    /// True when the session starts this executable or the previous one, false when the settings
    /// record that it should not start, null when no choice is known.
    /// </summary>
    internal static bool? Choice(string configuration, string executable, string? previous)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
        {
            if (key is not null && (Matches(key, RegistrationName, Command(executable)) ||
                previous is not null && Matches(key, RegistrationName, Command(previous)))) return true;
        }
        return SettingsFile.Read(configuration)?["StartWithWindows"]?.GetValue<bool>() == false ? false : null;
    }

    public static void SetEnabled(string configuration, string executable, bool enabled)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(RunKey, true))
        {
            if (enabled) key.SetValue(RegistrationName, Command(executable), RegistryValueKind.String);
            else key.DeleteValue(RegistrationName, false);
            key.Flush();
        }
        SettingsFile.Set(configuration, "StartWithWindows", enabled);
    }

    /// <summary>
    /// Withdraws the Run value only while it starts this very executable, and records no choice:
    /// a removal is no choice not to start, and may be about to delete the settings file.
    /// </summary>
    internal static void Unregister(string executable)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
        if (key is not null && Matches(key, RegistrationName, Command(executable))) key.DeleteValue(RegistrationName, false);
    }

    /// <summary>The Run key decides: enabled only while its value starts this very executable.</summary>
    public static bool IsEnabled(string configuration, string executable)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key is not null && Matches(key, RegistrationName, Command(executable));
    }

    /// <summary>True when the Run value under this name starts another program than this executable.</summary>
    internal static bool Foreign(string executable)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(RegistrationName) is not null && !Matches(key, RegistrationName, Command(executable));
    }

    /// <summary>
    /// True only for a plain string value holding exactly this command; an expandable or other
    /// value under the same name is someone else's.
    /// </summary>
    internal static bool Matches(RegistryKey key, string name, string command) =>
        key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string value &&
        key.GetValueKind(name) == RegistryValueKind.String && value == command;
}
