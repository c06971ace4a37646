/*
 * Adds to a disposable request session a Fork returning another session, plus StopAdmissions.
 */
namespace Sysatia.Core;

internal interface IForkableRequestSession : IRequestSession, IDisposable
{
    IRequestSession Fork();
    void StopAdmissions();
}
