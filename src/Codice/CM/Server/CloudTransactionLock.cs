/*
 * Serializes work per transaction id: each Guid maps to a reference-counted LockInfo whose object
 * is held with Monitor, so callers with the same id run one at a time while different ids proceed.
 * mSyncLock guards only the dictionary. An entry appears on the first AcquireLock and is removed
 * when ReleaseLock brings its count to zero.
 */
using System;

using System.Collections.Generic;

namespace Codice.CM.Server
{
  public class CloudTransactionLock
  {
    public void AcquireLock(Guid trId)
    {
      LockInfo lockInfo;

      lock (mSyncLock)
      {
        if (!mLockObjects.TryGetValue(trId, out lockInfo))
        {
          lockInfo = new LockInfo();
          mLockObjects[trId] = lockInfo;
        }
        // The count is raised before waiting, so a concurrent release cannot remove the entry this
        // caller is about to block on.
        lockInfo.ReferencesCount++;
      }

      // The monitor is entered outside mSyncLock, so blocking on one transaction does not stall
      // callers of other ids.
      System.Threading.Monitor.Enter(lockInfo.Lock);
    }

    public void ReleaseLock(Guid trId)
    {
      LockInfo lockInfo;

      lock (mSyncLock)
      {
        // An id with no entry is ignored, so releasing an unknown or already removed transaction
        // is a no-op.
        if (!mLockObjects.TryGetValue(trId, out lockInfo))
          return;
      }

      System.Threading.Monitor.Exit(lockInfo.Lock);

      lock (mSyncLock)
      {
        lockInfo.ReferencesCount--;
        if (lockInfo.ReferencesCount > 0)
          return;

        mLockObjects.Remove(trId);
      }
    }

    public List<Guid> GetTransactionsWithLocksForTesting()
    {
      lock (mSyncLock)
        return new List<Guid>(mLockObjects.Keys);
    }

    class LockInfo
    {
      internal int ReferencesCount = 0;
      internal readonly object Lock = new object();
    }

    readonly Dictionary<Guid, LockInfo> mLockObjects = new();
    readonly object mSyncLock = new();
  }
}
