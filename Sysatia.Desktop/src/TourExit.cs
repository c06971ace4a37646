namespace Sysatia.Desktop;

/// <summary>How the guided tour ended: only an interrupted tour is not counted as seen.</summary>
internal enum TourExit
{
    Completed,
    Skipped,
    Interrupted,
}
