using Sysatia.Core;

namespace Sysatia.Desktop;

/// <summary>
/// Un dossier reçu d'un ordinateur, dont le nom d'ordinateur peut être remplacé à l'affichage
/// par <see cref="DisplayName"/>.
/// </summary>
internal sealed record ReceivedRow(
    KnownComputer Computer, ShareDescription Share, bool Allowed, string State, bool Revoked = false,
    string? DisplayName = null, bool HasNew = false, string NoveltyStatus = "", bool ListingIncomplete = false)
{
    public string Name => Share.Name;

    /// <summary>Le nom sous lequel l'ordinateur figure dans la colonne « Ordinateur » : le remplaçant s'il est choisi, sinon son nom.</summary>
    public string ComputerName => DisplayName ?? Computer.Name;

    /// <summary>
    /// A permitted share shows its right. Otherwise a revoked share shows no access, and any other
    /// share counts as not yet checked.
    /// </summary>
    public string Right => Allowed
        ? Share.Right == ShareRight.Read ? "Lecture" : "Modification"
        : Revoked ? "Aucun accès" : "Non vérifié";
}
