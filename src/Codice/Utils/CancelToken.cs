namespace Codice.Utils
{
    /// <summary>
    /// A cancel request shared by an operation and whoever may stop it: set once, read from
    /// any thread.
    /// </summary>
    public class CancelToken
    {
        public void Cancel()
        {
            mbIsCancelled = true;
        }

        public bool IsCancelled()
        {
            return mbIsCancelled;
        }

        volatile bool mbIsCancelled;
    }
}
