/*
 * Decides whether two server strings refer to the same server by resolving each one to an instance
 * GUID. The lookup goes through the subclass's GetInfoHandler, and the result is cached per server
 * name case-insensitively under a reader/writer lock. A failed lookup caches Guid.Empty, so that
 * server counts as unavailable until AddServerToCache stores another value. GetServerId
 * temporarily switches the current call context to the server's organization and always restores
 * the caller's context.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.CM.Common
{
    public abstract class ServerComparer : IIsSameServer
    {
        public abstract bool IsSameServer(string server);

        /// <summary>
        /// Compares two servers by comparing their UUIDs.
        /// </summary>
        public bool AreSameServer(string serverA, string serverB)
        {
            // Identical names, ignoring case, count as the same server without any lookup; this
            // also covers both being null.
            if (string.Equals(serverA, serverB, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // An empty or null name on either side is treated as matching anything.
            if (serverA == null || serverA == string.Empty)
            {
                return true;
            }

            if (serverB == null || serverB == string.Empty)
            {
                return true;
            }

            // Both are resolved first so the cache holds an entry for each before availability is
            // checked.
            Guid serverAGuid = GetServerId(serverA);
            Guid serverBGuid = GetServerId(serverB);

            // Either server being unavailable gives false, so two failed servers, both cached as
            // Guid.Empty, never compare equal.
            if (!IsServerAvailable(serverA))
            {
                return false;
            }

            if (!IsServerAvailable(serverB))
            {
                return false;
            }

            return serverAGuid.Equals(serverBGuid);
        }

        public Guid GetServerId(string server)
        {
            object ret = GetServerIdFromCache(server);
            if (ret != null)
            {
                return (Guid)ret;
            }
            // The caller's context is saved here; if none exists, one is created with null
            // credentials so there is something to restore in finally.
            CmCallContext objCallContext = CmCallContext.Current.Get();
            if (objCallContext == null)
            {
                CmCallContext.Current.SetCredentials(null);
                objCallContext = CmCallContext.Current.Get();
            }
            try
            {
                // The cloned context targets the organization parsed from the server string, and
                // the transaction is cleared before the remote call.
                CmCallContext.Current.CloneAndSetCallContext(ServerOrganizationParser.GetOrganizationFromServer(server));
                CmCallContext.Current.CleanCurrentTransaction();

                IInfoHandler infoHandler = GetInfoHandler(server);

                ret = infoHandler.GetServerInstanceId();
                AddServerToCache(server, ret);

                return (Guid)ret;
            }
            catch (Exception e)
            {
                // The failure is logged at debug level and swallowed; caching Guid.Empty avoids
                // repeated lookups of the same failing server.
                mLog.DebugFormat("Server {0} is not available, adding it to the cache with Guid.Empty to mark it as unavailable. Error:{1}{2}{3}",
                    server, e.Message, Environment.NewLine, e.StackTrace);
                AddServerToCache(server, Guid.Empty);

                return Guid.Empty;
            }
            finally
            {
                CmCallContext.Current.Set(objCallContext);
            }
        }

        bool IsServerAvailable(string server)
        {
            object ret = GetServerIdFromCache(server);
            // Null means the server was never resolved, and Guid.Empty means resolution failed;
            // both count as unavailable.
            if (ret == null || Guid.Empty.Equals(ret))
            {
                return false;
            }
            return true;
        }

        public void AddServerToCache(string server, object id)
        {
            // A timeout of -1 waits indefinitely for the lock.
            mLockServersCache.AcquireWriterLock(-1);
            try
            {
                mServerIdCache[server] = id;
            }
            finally
            {
                mLockServersCache.ReleaseWriterLock();
            }
        }

        protected object GetServerIdFromCache(string server)
        {
            mLockServersCache.AcquireReaderLock(-1);
            try
            {
                object id;
                if (mServerIdCache.TryGetValue(server, out id))
                {
                    return id;
                }
                return null;
            }
            finally
            {
                mLockServersCache.ReleaseReaderLock();
            }
        }

        protected abstract IInfoHandler GetInfoHandler(string server);

        /// <summary>
        /// Values are boxed Guids, and keys ignore case, using the current culture's rules.
        /// </summary>
        Dictionary<string, object> mServerIdCache =
            new Dictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);
        System.Threading.ReaderWriterLock mLockServersCache =
            new System.Threading.ReaderWriterLock();

        protected static readonly ILog mLog = LogManager.GetLogger("ServerComparer");
    }
}
