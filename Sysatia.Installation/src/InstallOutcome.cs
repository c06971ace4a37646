namespace Sysatia.Installation;

/// <summary>Résultat d'une installation déléguée.</summary>
public sealed record InstallOutcome(string Application, string? Warning);
