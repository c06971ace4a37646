using Sysatia.Core;

namespace Sysatia.Desktop;

// Compile-only declaration. The real DesktopRuntime (DesktopRuntime.cs) starts WPF and cannot be
// compiled into the tests. ShareSearch.cs names it in the overload the program calls; the tests
// call the overload beside it, which takes the runtime's parts, so nothing here ever runs.
internal sealed class DesktopRuntime
{
    public ConfigurationStore Store => throw new NotSupportedException();
    public RemoteConnection ConnectForSearch(KnownComputer peer) => throw new NotSupportedException();
}
