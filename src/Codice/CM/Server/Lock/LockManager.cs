/*
 * Grants named locks, exclusive or shared, to transactions and keeps one lock storage per
 * organization and repository. It also records which storages each transaction used, so they can
 * be released later. Lock reads the current locks of the storage while holding its storage lock
 * and throws OBJECT_LOCKED on any conflict with another transaction. It then merges the new names
 * into the transaction's own locks and writes them back. FreeLocks first removes transactions from
 * the manager's map under mSyncLock and only then clears their locks in each storage.
 * SetRepositoryCacheBuilder affects only storages built afterwards; without it a local builder is
 * created on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

namespace Codice.CM.Server.Lock
{
    internal class LockManager
    {
        internal bool Lock(
            uint orgId,
            RepId repId,
            string[] datas,
            Guid transactionId,
            bool bExclusive)
        {
            TransactionId trId = new TransactionId(transactionId);
            IRepositoryLockStorage repLockCache = GetRepositoryLockCache(orgId, repId);

            // The storage is registered for the transaction only when new names were locked; if
            // the transaction already held every name, false is returned and nothing is recorded.
            if (!Lock(trId, datas, bExclusive, repLockCache))
                return false;

            AddRepLockCacheToTransaction(trId, repLockCache);
            return true;
        }

        internal void FreeLocks(Guid transactionId)
        {
            TransactionId trId = new TransactionId(transactionId);
            IList<IRepositoryLockStorage> repCaches =
                FreeTransaction(trId);

            // Null when this transaction never locked anything through this manager.
            if (repCaches == null)
                return;

            foreach (IRepositoryLockStorage repLockCache in repCaches)
            {
                repLockCache.LockStorage();
                try
                {
                    repLockCache.UnlockObjects(trId);
                }
                finally
                {
                    repLockCache.UnlockStorage();
                }
            }
        }

        internal void FreeLocks()
        {
            // Every transaction is taken out of the map first, grouped by storage, so each storage
            // is locked once while all its transactions are unlocked.
            Dictionary<IRepositoryLockStorage, IList<TransactionId>> trsLocks =
                FreeTransactions();

            foreach (KeyValuePair<IRepositoryLockStorage, IList<TransactionId>> kpTrsLocks in trsLocks)
            {
                kpTrsLocks.Key.LockStorage();
                try
                {
                    foreach (TransactionId trId in kpTrsLocks.Value)
                    {
                        kpTrsLocks.Key.UnlockObjects(trId);
                    }
                }
                finally
                {
                    kpTrsLocks.Key.UnlockStorage();
                }
            }
        }

        internal void SetRepositoryCacheBuilder(IRepositoryLockStorageBuilder repCacheBuilder)
        {
            mRepCacheBuilder = repCacheBuilder;
        }

        static bool Lock(
            TransactionId trId,
            string[] datas,
            bool bExclusive,
            IRepositoryLockStorage repLockCache)
        {
            Dictionary<string, object> cachedDatas = BuildDatasToLockCache(datas);

            repLockCache.LockStorage();
            try
            {
                RepLocks repLocks = repLockCache.GetLockedObjects(trId);

                // A conflict throws before anything is written, so an overlapping request leaves
                // the stored locks untouched; finally still releases the storage lock.
                CheckAlreadyLocked(cachedDatas, bExclusive, repLocks.OtherLocks);

                if (repLocks.TrLocks == null)
                    repLocks.TrLocks = new TransactionLocks();

                if (!UpdateTransactionLocks(cachedDatas, bExclusive, repLocks.TrLocks))
                    return false;

                // The transaction's whole merged lock set is written back, not just the newly
                // added names.
                repLockCache.LockObjects(trId, repLocks.TrLocks);
                return true;
            }
            finally
            {
                repLockCache.UnlockStorage();
            }
        }

        static void CheckAlreadyLocked(
            Dictionary<string, object> datasToLock,
            bool bExclusive,
            IList<TransactionLocks> existingLocks)
        {
            foreach (TransactionLocks trLocks in existingLocks)
            {
                CheckAlreadyLocked(datasToLock, bExclusive, trLocks);
            }
        }

        static void CheckAlreadyLocked(
            Dictionary<string, object> datasToLock,
            bool bExclusive,
            TransactionLocks trLocks)
        {
            // An exclusive lock held elsewhere blocks any request, while a shared lock held
            // elsewhere blocks only an exclusive request, so two transactions can share a name.
            CheckAlreadyLocked(datasToLock, trLocks.ExclusiveLocks);

            if (!bExclusive)
                return;

            CheckAlreadyLocked(datasToLock, trLocks.SharedLocks);
        }

        static void CheckAlreadyLocked(Dictionary<string, object> datasToLock, IList<String> lockedData)
        {
            foreach (string lockedDataName in lockedData)
            {
                if (datasToLock.ContainsKey(lockedDataName))
                    throw new CmException(
                        "OBJECT_LOCKED",
                        new object[] { lockedDataName });
            }
        }

        /// <summary>
        /// Removes from datasToLock the names this transaction already holds, adds the rest to its
        /// lists, and returns false when nothing is left to add. Example: holding shared {a} and
        /// exclusive {b}, an exclusive request for {a, b, c} removes a from the shared list and
        /// drops b, then adds a and c as exclusive. A shared request for {a} while already holding
        /// shared {a} returns false.
        /// </summary>
        static bool UpdateTransactionLocks(
            Dictionary<string, object> datasToLock,
            bool bExclusive,
            TransactionLocks trLocks)
        {
            // If the same transaction locks a data shared, and then locks it
            // exclusively, the shared lock is removed
            for (int j = trLocks.SharedLocks.Count - 1; j >= 0; j--)
            {
                // Walking from the end lets RemoveAt drop entries without shifting the ones still
                // to be visited.
                string sharedData = trLocks.SharedLocks[j];
                if (!datasToLock.ContainsKey(sharedData))
                    continue;

                if (!bExclusive)
                {
                    datasToLock.Remove(sharedData);
                    continue;
                }

                trLocks.SharedLocks.RemoveAt(j);
            }

            // A name already held exclusively is never added again, whatever the request kind, so
            // a shared request on it counts as already held.
            foreach (string exclusiveData in trLocks.ExclusiveLocks)
            {
                if (!datasToLock.ContainsKey(exclusiveData))
                    continue;
                datasToLock.Remove(exclusiveData);
            }

            if (datasToLock.Count == 0)
                return false;

            if (bExclusive)
            {
                trLocks.ExclusiveLocks.AddRange(datasToLock.Keys);
                return true;
            }

            trLocks.SharedLocks.AddRange(datasToLock.Keys);
            return true;
        }

        /// <summary>
        /// Storages are created once per key and reused; creation happens under mSyncLock, so two
        /// threads cannot build two storages for the same repository.
        /// </summary>
        IRepositoryLockStorage GetRepositoryLockCache(uint orgId, RepId repId)
        {
            OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId, repId);

            lock (mSyncLock)
            {
                IRepositoryLockStorage repLockCache;
                if (mRepositoriesLockCaches.TryGetValue(key, out repLockCache))
                    return repLockCache;

                repLockCache = BuildRepositoryLockCache(orgId, repId);
                mRepositoriesLockCaches[key] = repLockCache;

                return repLockCache;
            }
        }

        IRepositoryLockStorage BuildRepositoryLockCache(
            uint orgId,
            RepId repId)
        {
            if (mRepCacheBuilder == null)
                mRepCacheBuilder = new LocalRepositoryLockCacheBuilder();
            return mRepCacheBuilder.Build(orgId, repId);
        }

        void AddRepLockCacheToTransaction(
            TransactionId trId,
            IRepositoryLockStorage repLockCache)
        {
            lock (mSyncLock)
            {
                IList<IRepositoryLockStorage> listRepCaches;
                if (!mTransactionRepLockCaches.TryGetValue(trId, out listRepCaches))
                {
                    listRepCaches = new List<IRepositoryLockStorage>();
                    mTransactionRepLockCaches[trId] = listRepCaches;
                }

                // A transaction that locks in one repository many times keeps a single entry for
                // that storage.
                if (listRepCaches.Contains(repLockCache))
                    return;

                listRepCaches.Add(repLockCache);
            }
        }

        IList<IRepositoryLockStorage> FreeTransaction(TransactionId trId)
        {
            lock (mSyncLock)
            {
                IList<IRepositoryLockStorage> listRepCaches;
                if (!mTransactionRepLockCaches.TryGetValue(trId, out listRepCaches))
                    return null;

                mTransactionRepLockCaches.Remove(trId);
                return listRepCaches;
            }
        }

        Dictionary<IRepositoryLockStorage, IList<TransactionId>> FreeTransactions()
        {
            lock (mSyncLock)
            {
                // Note that when there is more than one repository, we
                // cannot simply return the full list with all transactionIds,
                // because each repository locking could only remove the
                // transactionIds belonging to that repository.
                Dictionary<IRepositoryLockStorage, IList<TransactionId>> trRepLockCaches =
                    new Dictionary<IRepositoryLockStorage, IList<TransactionId>>();

                foreach (KeyValuePair<TransactionId, IList<IRepositoryLockStorage>> kpTrIdRepCaches
                    in mTransactionRepLockCaches)
                {
                    foreach (IRepositoryLockStorage repLockCache in kpTrIdRepCaches.Value)
                    {
                        IList<TransactionId> listTrs;
                        if (!trRepLockCaches.TryGetValue(repLockCache, out listTrs))
                        {
                            listTrs = new List<TransactionId>();
                            trRepLockCaches[repLockCache] = listTrs;
                        }
                        listTrs.Add(kpTrIdRepCaches.Key);
                    }
                }
                return trRepLockCaches;
            }
        }

        static Dictionary<string, object> BuildDatasToLockCache(string[] datasToLock)
        {
            Dictionary<string, object> cachedDatasToLock =
                new Dictionary<string, object>(datasToLock.Length);

            foreach (string dataToLock in datasToLock)
            {
                // Add throws on a repeated or null name, so datas must hold distinct, non-null
                // names; this happens before the storage is locked.
                cachedDatasToLock.Add(dataToLock, null);
            }

            return cachedDatasToLock;
        }

        object mSyncLock = new object();
        Dictionary<OrgIdAndRepIdCacheKey, IRepositoryLockStorage> mRepositoriesLockCaches =
            new Dictionary<OrgIdAndRepIdCacheKey, IRepositoryLockStorage>(
                new OrgIdAndRepIdCacheKeyEqualityComparer());
        IRepositoryLockStorageBuilder mRepCacheBuilder;
        /// <summary>
        /// Records which storages each transaction touched, so FreeLocks can release them without
        /// visiting every repository.
        /// </summary>
        Dictionary<TransactionId, IList<IRepositoryLockStorage>> mTransactionRepLockCaches =
            new Dictionary<TransactionId, IList<IRepositoryLockStorage>>();
    }
}
