using Sysatia.Core;

namespace Sysatia.Desktop;

// Compile-only declaration. The real MountedFolder is in Desktop.cs, which also holds a WPF window
// and is not compiled into the tests. ReceivedNoveltyMonitor.cs names it in the Reconcile overload
// the program calls; the tests call the overload beside it, which takes the folders' parts, so
// nothing here ever runs.
internal sealed class MountedFolder
{
    public KnownComputer Computer => throw new NotSupportedException();
    public ShareDescription Share => throw new NotSupportedException();
    public string FolderPath => throw new NotSupportedException();
    public bool Running => throw new NotSupportedException();
    public bool Failed => throw new NotSupportedException();
}
