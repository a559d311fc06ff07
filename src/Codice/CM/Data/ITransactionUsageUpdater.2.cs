/*
 * Contract with one parameterless method that updates transaction usage.
 */
namespace Codice.CM.Data
{
    public interface ITransactionUsageUpdater
    {
        #region Public methods

        void UpdateTransactionUsage();

        #endregion
    }
}
