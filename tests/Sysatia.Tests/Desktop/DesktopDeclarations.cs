using Sysatia.Core;

namespace Sysatia.Desktop;

// Compile-only declarations. The real DesktopRuntime (DesktopRuntime.cs) and MountedFolder
// (Desktop.cs) live in files that hold WPF, which the tests cannot compile. ShareSearch.cs and
// ReceivedNoveltyMonitor.cs name them in the overloads the program calls; the tests call the
// overloads beside those, which take the runtime's parts, so nothing here ever runs.

internal sealed class DesktopRuntime
{
    public ConfigurationStore Store => throw new NotSupportedException();
    public RemoteConnection ConnectForSearch(KnownComputer peer) => throw new NotSupportedException();
}

internal sealed class MountedFolder
{
    public KnownComputer Computer => throw new NotSupportedException();
    public ShareDescription Share => throw new NotSupportedException();
    public string FolderPath => throw new NotSupportedException();
    public bool Running => throw new NotSupportedException();
    public bool Failed => throw new NotSupportedException();
}
