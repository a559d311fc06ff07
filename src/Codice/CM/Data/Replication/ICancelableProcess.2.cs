/*
 * Contract letting a running process be polled for cancellation.
 */
namespace Codice.CM.Data.Replication
{
    public interface ICancelableProcess
    {
        #region Methods

        bool IsCanceled();

        #endregion
    }
}
