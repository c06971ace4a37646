using Sysatia.Core;

namespace Sysatia.Desktop;

/// <summary>Un dossier partagé par ce PC, tel qu'il apparaît dans la vue « Mes partages ».</summary>
internal sealed record OwnRow(LocalShare Share, string Grants)
{
    /// <summary>
    /// Passed straight through from the share so the list can bind to Name and Root.
    /// </summary>
    public string Name => Share.Name;
    public string Root => Share.Root;
}
