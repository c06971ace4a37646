using Sysatia.Installation.Updates;

namespace Sysatia.Desktop;

/// <summary>
/// The one update offer of a start: only the first automatic check may lead to it, and opening the
/// updates by hand, or the offer itself, ends it for the rest of the run.
/// </summary>
internal sealed class StartupUpdateFlow
{
    private bool checkBegun, ended;

    /// <summary>The update the start may still offer, the latest one observed.</summary>
    internal VerifiedUpdate? Pending { get; private set; }

    /// <summary>True for the first check only, while the flow has not ended.</summary>
    internal bool TryBeginCheck()
    {
        if (checkBegun || ended) return false;
        checkBegun = true;
        return true;
    }

    internal void Observe(VerifiedUpdate update)
    {
        if (checkBegun && !ended) Pending = update;
    }

    internal void EnterManualFlow()
    {
        ended = true;
        Pending = null;
    }

    internal VerifiedUpdate TakeOffer()
    {
        var offer = Pending ?? throw new InvalidOperationException("Aucune mise à jour à proposer.");
        EnterManualFlow();
        return offer;
    }
}
