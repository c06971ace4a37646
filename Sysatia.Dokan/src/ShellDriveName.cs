using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Sysatia.Dokan;

/// <summary>Sets the name shown by the signed-in user's Explorer for a mapped drive.</summary>
public static class ShellDriveName
{
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string local, StringBuilder remote, ref int length);

    public static string Format(string share, string computer) =>
        Part(share, "Dossier") + " — " + Part(computer, "Ordinateur");

    private static string Part(string text, string fallback)
    {
        StringBuilder b = new();
        foreach (Rune rune in (text ?? string.Empty).EnumerateRunes())
        {
            UnicodeCategory category = Rune.GetUnicodeCategory(rune);
            // Control, format and path-reserved characters collapse into a single space. A run of
            // them never produces doubled spaces.
            if (category is UnicodeCategory.Control or UnicodeCategory.Format || "\\/:*?\"<>|".Contains(rune.ToString(), StringComparison.Ordinal))
            {
                if (b.Length > 0 && b[^1] != ' ')
                    b.Append(' ');
                continue;
            }
            // Bound each part and never split a character.
            if (b.Length + rune.Utf16SequenceLength > 80)
                break;
            b.Append(rune.ToString());
        }
        string normalized = b.ToString().Trim();
        // Null, empty or all-removed input yields the fallback, so neither side of the label is
        // ever blank.
        return normalized.Length == 0 ? fallback : normalized;
    }

    private static bool Matches(string drive, string expected)
    {
        StringBuilder local = new(1_024);
        int size = local.Capacity;
        // A non-zero result means no connection or a buffer that is too small. Either way the
        // check fails.
        return WNetGetConnection(drive, local, ref size) == 0
            && local.ToString().Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    public static bool TrySet(string drive, string expectedUnc, string label)
    {
        // Only a single uppercase letter followed by a colon is accepted. "c:" and "C:\" are
        // rejected.
        if (drive.Length != 2 || drive[0] is < 'A' or > 'Z' || drive[1] != ':' ||
            !expectedUnc.StartsWith("\\\\Sysatia\\", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(label) || label.Length > 163)
            return false;

        bool applied = false;
        Thread thread = new(() =>
        {
            object? shell = null, root = null, item = null;
            try
            {
                // Mount can race with provider registration. Bail out unless the
                // expected share is live before mutating Explorer state.
                if (!Matches(drive, expectedUnc)) return;

                dynamic dynamicShell = shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", true)!)!;
                root = dynamicShell.NameSpace(drive + "\\");
                if (root is null) return;
                dynamic dynamicRoot = root;
                item = dynamicRoot.Self;
                if (item is null)
                    return;
                dynamic dynamicItem = item;
                // NameSpace can resolve to a different item than the drive root. Only rename when
                // the bound path is exactly the drive root, ignoring case.
                if (!StringComparer.OrdinalIgnoreCase.Equals((string)dynamicItem.Path, drive + "\\"))
                {
                    return;
                }

                // Drive letters can be re-used by a different provider. Verify the
                // Windows-owned mapping one last time after binding and before
                // publishing a label for it.
                if (!Matches(drive, expectedUnc)) return;

                // Explorer label text is bounded before formatting and before COM.
                dynamicItem.Name = label;
                // This is set only after the rename call returns. Any caught exception leaves the
                // result false.
                applied = true;
            }
            catch (Exception error) when (
                error is COMException or InvalidCastException or ArgumentException or
                    IOException or UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                // Rename failure is non-fatal. Do not log the exception message, which
                // can retain names from an expected failed mutation.
                Console.Error.WriteLine($"{DateTime.UtcNow:O} drive-label; reason={error.GetType().Name}");
            }
            finally
            {
                // Release in reverse order of acquisition: the folder item, then the namespace,
                // then the shell object. Each is released fully so Explorer is not kept bound to
                // the drive.
                foreach (object? value in new[] { item, root, shell })
                {
                    if (value is not null && Marshal.IsComObject(value))
                        Marshal.FinalReleaseComObject(value);
                }
            }
        })
        {
            IsBackground = true,
            Name = "Sysatia Explorer name"
        };
        // Shell automation runs in its own STA apartment; wait for it so the
        // result is known before returning.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join blocks the caller until the STA thread ends. The applied flag is read only after
        // that.
        thread.Join();
        return applied;
    }
}
