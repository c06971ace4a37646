namespace Sysatia.Setup;

internal sealed record SetupLaunchArguments(
    bool Update,
    string? Nonce,
    string? Parent,
    string[] Remaining)
{
    internal string? Resume { get; init; }

    internal static SetupLaunchArguments Parse(string[] args)
    {
        switch (args)
        {
            // Only these exact argument shapes are accepted; order and count must match.
            case ["--update"]:
                return new(true, null, null, []);
            case ["--resume-install", var resume]:
                return Resuming(resume, null, null);
            case ["--preparing", var preparing, var elevated, "--resume-install", var resume]:
                return Resuming(resume, preparing, elevated);
            case ["--preparing", var preparing, var elevated, "--update"]:
                return new(true, preparing, elevated, []);
            case ["--preparing", var preparing, var elevated]:
                return new(false, preparing, elevated, []);
        }
        // A stray update or resume flag in any other shape is rejected rather than passed on as
        // ordinary arguments.
        if (args.Contains("--update", StringComparer.Ordinal) ||
            args.Contains("--resume-install", StringComparer.Ordinal))
        {
            throw new ArgumentException("Commande de mise à jour ou reprise invalide.");
        }
        return new(false, null, null, args);
    }

    private static SetupLaunchArguments Resuming(string id, string? nonce, string? parent)
    {
        // Requires 32 lowercase hex digits with no braces or hyphens and a non-empty value; the
        // round-trip check rejects uppercase input.
        if (!Guid.TryParseExact(id, "N", out Guid guid) || guid == Guid.Empty ||
            guid.ToString("N") != id)
        {
            throw new ArgumentException("Identifiant de reprise invalide.");
        }
        return new(false, nonce, parent, []) { Resume = id };
    }
}
