/*
 * Contract for advancing a progress counter by steps or to a set position, and reading it back.
 */
namespace Codice.CM.Data
{
    public interface IOperationProgress
    {
        #region Methods

        void Increment();

        void Increment(long amount);

        void SetProgress(long current);

        long GetCurrentRawValue();

        #endregion
    }
}
