using System.Buffers;
using System.Globalization;
using System.Text;

namespace Sysatia.Core;

/// <summary>The name a computer shows to its peers, in announcements and pairing.</summary>
public static class InstallationName
{
    internal const int MaxLength = 64;

    /// <summary>
    /// One to 64 UTF-16 units, no leading or trailing white space, and no control, format or line
    /// separator characters nor lone surrogates.
    /// </summary>
    public static bool Valid(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > MaxLength || name.Trim() != name)
            return false;
        for (var index = 0; index < name.Length;)
        {
            if (Rune.DecodeFromUtf16(name.AsSpan(index), out var rune, out var used) != OperationStatus.Done ||
                Rune.GetUnicodeCategory(rune) is UnicodeCategory.Control or UnicodeCategory.Format or
                    UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator)
                return false;
            index += used;
        }
        return true;
    }
}
