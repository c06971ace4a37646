/*
 * Disposable session that turns a request into a response and reports whether handles remain open.
 */
namespace Sysatia.Core;

internal interface IRequestSession : IDisposable
{
    Response Execute(Request request);
    void ReleaseRevokedHandles();
    bool HasOpenHandles { get; }
}
