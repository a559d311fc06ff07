/*
 * Keeps repository locks in memory, one TransactionLocks set per transaction, with a builder that
 * returns a new, empty store on each call.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Lock
{
    internal class LocalRepositoryLockCache : IRepositoryLockStorage
    {
        /// <summary>
        /// The other methods take no lock themselves, so callers bracket them with LockStorage and
        /// UnlockStorage on the same thread, as Monitor requires.
        /// </summary>
        public void LockStorage()
        {
            System.Threading.Monitor.Enter(mSyncLock);
        }

        public void UnlockStorage()
        {
            System.Threading.Monitor.Exit(mSyncLock);
        }

        public void UnlockObjects(TransactionId trId)
        {
            mLocks.Remove(trId);
        }

        /// <summary>
        /// Separates the given transaction's set from a list of all other sets. TrLocks is left
        /// unset when the transaction holds no locks.
        /// </summary>
        public RepLocks GetLockedObjects(TransactionId trId)
        {
            RepLocks result = new RepLocks();
            foreach(KeyValuePair<TransactionId, TransactionLocks> lockPair in mLocks)
            {
                if (lockPair.Key.Equals(trId))
                {
                    result.TrLocks = lockPair.Value;
                    continue;
                }

                result.OtherLocks.Add(lockPair.Value);
            }

            return result;
        }

        public void LockObjects(TransactionId trId, TransactionLocks transactionLocks)
        {
            mLocks[trId] = transactionLocks;
        }

        object mSyncLock = new object();

        Dictionary<TransactionId, TransactionLocks> mLocks =
            new Dictionary<TransactionId, TransactionLocks>();
    }

    internal class LocalRepositoryLockCacheBuilder : IRepositoryLockStorageBuilder
    {
        public IRepositoryLockStorage Build(uint orgId, Common.RepId repId)
        {
            return new LocalRepositoryLockCache();
        }
    }
}
