/*
 * Tracks a long progress value: raise it by one or by an amount, set it, or read it.
 */
namespace Codice.CM.Data
{
    public interface IOperationProgress
    {
        void Increment();
        void Increment(long amount);
        void SetProgress(long current);
        long GetCurrentRawValue();
    }
}
