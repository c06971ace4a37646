namespace Sysatia.Setup;

internal sealed record SetupLaunchArguments(
    bool Update,
    string? Nonce,
    string? Parent,
    string[] Remaining)
{
    internal string? Resume { get; init; }

    /// <summary>The program that asked for the update and must have closed before it starts.</summary>
    internal int? WaitProcess { get; init; }

    /// <summary>Recovery asks Uninstall.exe to finish the removal it left pending.</summary>
    internal bool ResumeRemoval { get; init; }

    /// <summary>
    /// The copy of Uninstall.exe that stands for it when it hands the removal to a temporary copy of
    /// the setup, or of itself.
    /// </summary>
    internal string? Container { get; init; }

    internal static SetupLaunchArguments Parse(string[] args)
    {
        switch (args)
        {
            // Only these exact argument shapes are accepted; order and count must match.
            // Desktop's update, the Run entry of an interrupted installation and recovery's
            // removal send these; the setup hands them on to itself in the --preparing forms, and
            // Uninstall.exe the removal to its temporary copy in the --removal form.
            case ["/UPDATE", var wait] when wait.StartsWith(WaitSwitch, StringComparison.Ordinal):
                return new(true, null, null, []) { WaitProcess = ProcessId(wait[WaitSwitch.Length..]) };
            case [var resume] when resume.StartsWith(ResumeSwitch, StringComparison.Ordinal):
                return Resuming(resume[ResumeSwitch.Length..], null, null);
            case ["/RESUMEREMOVAL"]:
                return new(false, null, null, []) { ResumeRemoval = true };
            case ["--removal", var container, .. var resume] when resume is [] or ["/RESUMEREMOVAL"]:
                return new(false, null, null, []) { Container = container, ResumeRemoval = resume is [_] };
            case ["--preparing", var nonce, var parent, "--resume-install", var resume]:
                return Resuming(resume, nonce, parent);
            case ["--preparing", var nonce, var parent, "--update"]:
                return new(true, nonce, parent, []);
            case ["--preparing", var nonce, var parent]:
                return new(false, nonce, parent, []);
        }
        // A stray update or resume flag in any other shape is rejected rather than passed on as
        // ordinary arguments.
        if (args.Any(argument => argument is "--update" or "--resume-install" or "--removal" or "/UPDATE" or "/RESUMEREMOVAL" ||
                argument.StartsWith(WaitSwitch, StringComparison.Ordinal) ||
                argument.StartsWith(ResumeSwitch, StringComparison.Ordinal)))
        {
            throw new ArgumentException("Commande de mise à jour ou reprise invalide.");
        }
        return new(false, null, null, args);
    }

    /// <summary>
    /// The form in which the signed installer hands its work to the setup it starts: its nonce and
    /// its process, then the update or the resume it was asked for.
    /// </summary>
    internal string[] HandedOn(string nonce, string parent) =>
        ["--preparing", nonce, parent, .. Update ? new[] { "--update" } : Resume is { } id ? new[] { "--resume-install", id } : []];

    /// <summary>The form in which Uninstall.exe hands the removal to its temporary copy.</summary>
    internal string[] RemovalHandedOn(string container) =>
        ["--removal", container, .. ResumeRemoval ? new[] { "/RESUMEREMOVAL" } : []];

    private const string WaitSwitch = "/WAITPID=", ResumeSwitch = "/RESUMEINSTALL=";

    private static int ProcessId(string value) =>
        int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture,
            out int id) && id > 0 ? id : throw new ArgumentException("Commande de mise à jour ou reprise invalide.");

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
