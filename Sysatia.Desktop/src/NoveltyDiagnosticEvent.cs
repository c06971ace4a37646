namespace Sysatia.Desktop;

/// <summary>
/// What the novelty monitor and the Explorer observation count; NoveltyDiagnosticCounters keeps
/// one counter per value and names them in its summary lines.
/// </summary>
internal enum NoveltyDiagnosticEvent
{
  AckAccepted,
  AckRejectedGeneration,
  AckRejectedInput,
  AckRejectedRevisionOrNoMatch,
  AckRejectedVisibility,
  CacheDirectoryFailed,
  CacheHistoryFailed,
  CacheLoopFailed,
  CacheOverlayDeleteFailed,
  CacheOverlayWriteFailed,
  CacheWriteFailed,
  DiscoveryTokenRejected,
  DwellReady,
  DwellWaiting,
  FrameChanged,
  FrameRejected,
  ObserverClosed,
  ObserverStartFailed,
  ObserverStarted,
  ReplyFound,
  ReplyMissing,
  ReplyOk,
  ReplySkip,
  RootsUnavailable,
  SkipContext,
  SkipDesktop,
  SkipEncoding,
  SkipExplorer,
  SkipFiles,
  SkipFinal,
  SkipFolder,
  SkipGeometry,
  SkipObservation,
  SkipProtocol,
  SkipShell,
  SkipView,
}
