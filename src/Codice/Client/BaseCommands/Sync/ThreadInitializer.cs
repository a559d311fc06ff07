using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Carries the call context of the thread that creates it (organization, user) to worker
    /// threads: InitThread sets a copy of it on the worker, CleanThread removes it.
    /// </summary>
    public class ThreadInitializer
    {
        public ThreadInitializer()
        {
            if (CmCallContext.Current.IsInitialized())
                mCallContext = CmCallContext.Current.Clone();
        }

        public void InitThread()
        {
            if (mCallContext == null)
                return;

            CmCallContext.Current.Set(mCallContext);
        }

        public void CleanThread()
        {
            if (mCallContext == null)
                return;

            CmCallContext.Current.Clean();
        }

        readonly CmCallContext mCallContext;
    }
}
