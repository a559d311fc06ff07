/*
 * Keeps lock-protected server status flags in a lazily created shared instance: a stored license
 * error that CheckLicenseStatus throws back to callers until it is reset, whether the repository
 * handler has finished initializing, and whether it is currently busy.
 */
using System;
namespace Codice.CM.Server
{
    public class ServerStatus
    {
        /// <summary>
        /// Creates the shared instance on first use; after Shutdown the next call starts with all
        /// status values cleared.
        /// </summary>
        public static ServerStatus Get()
        {
            if (mInstance == null)
                mInstance = new ServerStatus();

            return mInstance;
        }

        public static void Shutdown()
        {
            mInstance = null;
        }

        public void SetLicenseWrongStatus(Exception exception)
        {
            lock(mLockObject)
            {
                mLicenseCmException = exception;
            }
        }

        public void ResetLicenseStatus()
        {
            lock(mLockObject)
            {
                mLicenseCmException = null;
            }
        }

        /// <summary>
        /// Copies the stored error under the lock and throws it after release; the same exception
        /// object is thrown on every check until ResetLicenseStatus clears it.
        /// </summary>
        public void CheckLicenseStatus()
        {
            Exception exception = null;

            lock (mLockObject)
            {
                if (mLicenseCmException == null)
                    return;

                exception = mLicenseCmException;
            }

            throw exception;
        }

        /// <summary>
        /// There is no way to clear this flag except building a new instance after Shutdown.
        /// </summary>
        public void SetRepositoryHandlerAsInitialized()
        {
            lock(mLockObject)
            {
                mbIsRepositoryHandlerInitialized = true;
            }
        }

        public void SetRepositoryHandlerAsBusy(bool bBusy)
        {
            lock(mLockObject)
            {
                mbIsRepositoryHandlerBusy = bBusy;
            }
        }

        public bool IsServerBusy()
        {
            lock(mLockObject)
            {
                return mbIsRepositoryHandlerBusy;
            }
        }

        public bool IsServerInitialized()
        {
            lock(mLockObject)
            {
                return mbIsRepositoryHandlerInitialized;
            }
        }

        object mLockObject = new object();

        Exception mLicenseCmException = null;

        bool mbIsRepositoryHandlerInitialized = false;
        bool mbIsRepositoryHandlerBusy = false;

        static ServerStatus mInstance;
    }
}
