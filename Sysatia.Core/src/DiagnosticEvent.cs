/*
 * Names the kinds of diagnostic events, each pinned to an explicit integer value.
 */
namespace Sysatia.Core;

public enum DiagnosticEvent
{
    Startup = 0,
    ActivationWindow = 1,
    UiAction = 2,
    ShareSave = 3,
    Shutdown = 4,
    DiscoveryStart = 5,
    ClientClosed = 6,
    FatalUi = 7,
    FatalDomain = 8,
}
