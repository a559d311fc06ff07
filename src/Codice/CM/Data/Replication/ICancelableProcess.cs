/*
 * Lets a running process be polled for whether it has been canceled.
 */
namespace Codice.CM.Data.Replication
{
    public interface ICancelableProcess
    {
        bool IsCanceled();
    }
}
