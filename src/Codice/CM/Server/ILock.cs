namespace Codice.CM.Server
{
    /// <summary>
    /// A lock held between Acquire (or a successful TryAcquire) and Release.
    /// </summary>
    public interface ILock
    {
        void Acquire();
        bool TryAcquire(int millisecondsTimeout);
        void Release();
    }
}
