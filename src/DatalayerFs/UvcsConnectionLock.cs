/*
 * Hands out one lock per connection id and caches it for reuse. On a multi-instance server the
 * lock is a MultiInstanceLock on a path derived from the connection's folder; otherwise it is an
 * in-memory lock. The org and repository ids only shape that path when a connection's lock is
 * first created, and nothing here removes cached entries.
 */
using System;
using System.Collections.Concurrent;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.Utils;

namespace DatalayerFs
{
    internal class UvcsConnectionLock
    {
        internal UvcsConnectionLock(
            StorageFilePaths paths,
            ShareFolder shareFolder)
        {
            mStorageFilePaths = paths;
            mShareFolder = shareFolder;
        }

        internal ILock Get(uint orgId, RepId repId, Guid connectionId)
        {
            // Under contention GetOrAdd may run the factory more than once, but every caller gets
            // the single stored lock.
            return mLocks.GetOrAdd(connectionId, (Guid connId) =>
            {
                if (!ServerConf.Get().IsMultiInstanceServer())
                    return new StandardMemoryLock();

                return new MultiInstanceLock(mShareFolder.GetLockPathFromJetFilePath(
                    mStorageFilePaths.GetUvcsConnectionFolder(orgId, repId, connId)));
            });
        }

        readonly StorageFilePaths mStorageFilePaths;
        readonly ShareFolder mShareFolder;
        readonly ConcurrentDictionary<Guid, ILock> mLocks =
            new ConcurrentDictionary<Guid, ILock>();
    }
}
