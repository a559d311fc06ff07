/*
 * Runs a delegate under a temporary call context that holds a given organization, credentials and
 * transaction, then puts back whatever context the thread had before. The RunAndRefreshCredentials
 * variants also take a shared RemoteCredentials holder. After a successful call, they copy the
 * user from the context back into the holder when the password differs, so later calls reuse the
 * refreshed password. SetNewCallContext does the swap and returns the context to restore.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Server.Replication
{
    internal static class RunRemoteCall
    {
        /// <summary>
        /// Holds one Credentials object shared by several calls; the lock guards both reading it
        /// and replacing its User.
        /// </summary>
        internal class RemoteCredentials
        {
            internal RemoteCredentials(Credentials credentials)
            {
                mCredentials = credentials;
            }

            internal Credentials Get()
            {
                lock (mLock)
                {
                    return mCredentials;
                }
            }

            /// <summary>
            /// Only the User is replaced, and only when the password differs; the Credentials
            /// instance itself stays the same.
            /// </summary>
            internal void UpdateIfPasswordChanged(SEID user)
            {
                lock (mLock)
                {
                    if (mCredentials.User.Password == user.Password)
                        return;

                    mCredentials.User = user;
                }
            }

            readonly Credentials mCredentials;

            readonly object mLock = new object();
        }

        internal static T RunAndRefreshCredentials<T>(
            string organization,
            RemoteCredentials credentials,
            Guid trId,
            Func<T> call)
        {
            CmCallContext currentCtx = SetNewCallContext(organization, credentials.Get(), trId);

            try
            {
                T result = call();

                // This runs only when the call returned normally; if the call throws, the stored
                // credentials are left unchanged.
                credentials.UpdateIfPasswordChanged(CmCallContext.Current.GetCredentials().User);

                return result;
            }
            finally
            {
                // The previous context is restored even if the call throws, and null is passed
                // when no context was initialized before.
                CmCallContext.Current.Set(currentCtx);
            }
        }

        internal static void RunAndRefreshCredentials(
            string organization,
            RemoteCredentials credentials,
            Guid trId,
            Action call)
        {
            CmCallContext currentCtx = SetNewCallContext(organization, credentials.Get(), trId);

            try
            {
                call();

                credentials.UpdateIfPasswordChanged(CmCallContext.Current.GetCredentials().User);
            }
            finally
            {
                CmCallContext.Current.Set(currentCtx);
            }
        }

        internal static T Run<T>(string organization, Credentials credentials, Guid trId, Func<T> call)
        {
            CmCallContext currentCtx = SetNewCallContext(organization, credentials, trId);

            try
            {
                return call();
            }
            finally
            {
                CmCallContext.Current.Set(currentCtx);
            }
        }

        internal static void Run(string organization, Credentials credentials, Guid trId, Action call)
        {
            CmCallContext currentCtx = SetNewCallContext(organization, credentials, trId);

            try
            {
                call();
            }
            finally
            {
                CmCallContext.Current.Set(currentCtx);
            }
        }

        static CmCallContext SetNewCallContext(string organization, Credentials credentials, Guid trId)
        {
            // A clone is taken because the next two calls change the current context in place.
            CmCallContext currentCtx = CmCallContext.Current.IsInitialized() ?
                    CmCallContext.Current.Clone() : null;

            CmCallContext.Current.SetNewCallContext(organization, credentials);

            CmCallContext.Current.SetCurrentTransaction(trId);

            return currentCtx;
        }
    }
}
