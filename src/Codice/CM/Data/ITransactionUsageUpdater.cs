/*
 * Exposes one parameterless call that updates transaction usage.
 */
namespace Codice.CM.Data
{
    public interface ITransactionUsageUpdater
    {
        void UpdateTransactionUsage();
    }
}
