/*
 * Turns a notice file's name into the title shown for it: listed names get a fixed title, and any
 * other name is labelled from its own text with the extension removed.
 */
using System.IO;

namespace Sysatia.Desktop;

/// <summary>
/// Names starting with "LLVM-" (checked with a case-sensitive ordinal comparison) keep only what
/// follows that prefix, so "LLVM-foo.txt" becomes "LLVM — foo"; any other unlisted name gets the
/// "Autre composant — " prefix, and only the last extension is dropped.
/// </summary>
static internal class NoticeNames
{
    /// <summary>
    /// Known notice files get a fixed French title; file names are matched exactly and with case.
    /// </summary>
    static internal string ForFile(string filename) => filename switch
    {
        "THIRD-PARTY.md" => "Présentation de tous les composants",
        "dotnet-LICENSE.txt" => ".NET — licence",
        "dotnet-ThirdPartyNotices.txt" => ".NET — notices des contributeurs",
        "DokanNet-MIT.txt" => "DokanNet — liaison avec le lecteur de fichiers",
        "Dokany-LGPL-3.0.txt" => "Dokany — licence LGPL, bibliothèque et pilote",
        "Dokany-MIT.txt" => "Dokany — licence des outils",
        "GPL-3.0.txt" => "GNU GPL — texte complémentaire à la LGPL",
        "LTRData-MIT.txt" => "LTRData — utilitaires",
        "BouncyCastle-2.7.0-LICENSE.md" => "Bouncy Castle — cryptographie",
        "Bcl.AsyncInterfaces-9.0.10-ThirdPartyNotices.txt" => "Interfaces asynchrones .NET — notices",
        "Fluent-System-Icons-MIT.txt" => "Fluent — pictogrammes de l'interface",
        "MinGW-w64-runtime.txt" => "MinGW-w64 — composants natifs Windows",
        "NSIS-COPYING.txt" => "NSIS — conteneur d'installation",
        _ when filename.StartsWith("LLVM-", StringComparison.Ordinal) =>
            "LLVM — " + Path.GetFileNameWithoutExtension(filename)["LLVM-".Length..],
        _ => "Autre composant — " + Path.GetFileNameWithoutExtension(filename)
    };
}
