/*
 * Coordinates transactions for the server through one lazily created instance. Explicit
 * transactions use caller-held Guids. Implicit work shares Constants.IMPLICIT_TRANSACTION and is
 * nested through a usage counter keyed by thread id. The actual commit and rollback go through
 * TransactionComponent to whichever ITransactionOperations was registered, so Register must run
 * before any transaction call. Each commit or rollback path frees the transaction's locks in
 * LockManager and clears call-context data. A scheduled cleaner rolls back abandoned transactions
 * and frees their locks.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.CM.Server.Lock;
using Codice.CM.Server.Transactions;

namespace Codice.CM.Server
{
  public class TransactionManager
  {
    /// <summary>
    /// Creation and cleaner registration happen under mInstanceLock, so the scheduled activity is
    /// registered only once, together with the single instance.
    /// </summary>
    public static TransactionManager Get()
    {
      lock (mInstanceLock)
      {
        if (mInstance != null)
          return mInstance;

        mInstance = new TransactionManager();
        var abandonedTransactionCleaner = new AbandonedTransactionCleaner(mInstance);
        abandonedTransactionCleaner.Register();
        return mInstance;
      }
    }

    public ExplicitTransaction Explicit
    {
      get { return mExplicit; }
    }

    public ImplicitTransaction Implicit
    {
      get { return mImplicit; }
    }

    public ObjectLocker Locker
    {
      get { return mObjectLocker; }
    }

    /// <summary>
    /// Resets the implicit usage count for the calling thread's id only, then calls the no-argument
    /// FreeLocks on the lock manager.
    /// </summary>
    public void Shutdown()
    {
      TransactionControl.ResetUsageCount();
      mLockManager.FreeLocks();
    }

    public void RegisterTransactionComponent(ITransactionOperations comp)
    {
      mTransactionComponent.Register(comp);
    }

    public void SetRepositoryLockCacheBuilder(IRepositoryLockStorageBuilder repLockCacheBuilder)
    {
      mLockManager.SetRepositoryCacheBuilder(repLockCacheBuilder);
    }

    public void FreeLocks(Guid trId)
    {
      mLockManager.FreeLocks(trId);
    }

    public static bool IsImplicitTransaction(Guid trId)
    {
      return trId.Equals(Constants.IMPLICIT_TRANSACTION);
    }

    /// <summary>
    /// The implicit id is never reported as running. Other ids are looked up in the running list
    /// scoped to the organization and repository.
    /// </summary>
    public bool IsTransactionExplicitAndRunning(uint orgId, RepId repId, Guid trId)
    {
      if (IsImplicitTransaction(trId))
        return false;

      return mExplicit.GetRunningTransactions(orgId, repId).Contains(trId);
    }

    public bool IsAlreadyFinishedTransaction(Guid trId)
    {
      return mTransactionComponent.IsAlreadyFinishedTransaction(trId);
    }

    /// <summary>
    /// Throws the finished-transaction error when the id was already committed or rolled back, so
    /// the id cannot be reused.
    /// </summary>
    public void CheckValidTransaction(Guid trId)
    {
      if (!IsAlreadyFinishedTransaction(trId))
        return;

      mLog.ErrorFormat("Trying to use a previously finished transaction {0}", trId);
      throw FinishedTransactionErrorBuilder.BuildError(trId);
    }

    /// <summary>
    /// Runs periodically at the cleanup frequency through ActivityScheduler.
    /// </summary>
    class AbandonedTransactionCleaner : IScheduledActivity
    {
      internal AbandonedTransactionCleaner(TransactionManager instance)
      {
        mTransactionManager = instance;
      }

      internal void Register()
      {
        ActivityScheduler.Get().RegisterActivity(this, ActivityFrequencies.GetCleanupFrequency(),
            "Transaction manager");
      }

       /// <summary>
       /// Cancellation is checked before each id, so a transaction that has started cleaning is
       /// always finished. A failed rollback is logged and the loop continues. Locks are freed in
       /// finally, so they are released even when the rollback fails.
       /// </summary>
       void IScheduledActivity.Execute(CancellationToken cancellationToken)
        {
            var abandonedTransactions = mTransactionManager.mTransactionComponent.FindAbandonedTransactions();
            
            foreach (var abandonedTrId in abandonedTransactions)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;
                    
                try
                {
                    mTransactionManager.mTransactionComponent.RollbackTransaction(abandonedTrId);
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat("Abandoned transaction {0} cannot be cleaned. Error: {1}",
                        abandonedTrId, e.Message);
                }
                finally
                {
                    mTransactionManager.mLockManager.FreeLocks(abandonedTrId);
                }
            }
        }

      TransactionManager mTransactionManager;
    }

    public class ExplicitTransaction
    {
      internal ExplicitTransaction(TransactionManager manager)
      {
        mTransactionManager = manager;
      }

      public Guid Create()
      {
        Guid trId = IdTransaction.GetId();
        return CreateInternalWithTrId(trId);
      }

      /// <summary>
      /// Validation comes first, so an already finished id throws before the call context or log
      /// context is touched.
      /// </summary>
      public Guid CreateInternalWithTrId(Guid trId)
      {
        mTransactionManager.CheckValidTransaction(trId);

        // The call context is only updated when initialized. The log TransactionID is set in
        // either case.
        if (CmCallContext.Current.IsInitialized())
          CmCallContext.Current.SetCurrentTransaction(trId);
        Log4NetThreadContext.InitTransaction(trId);

        return trId;
      }

      public void Commit(Guid trId)
      {
        DoCommit(trId, true);
      }

      public void CommitWithoutReleasingLocks(Guid trId)
      {
        DoCommit(trId, false);
      }

      /// <summary>
      /// Commit or rollback never runs on the implicit id through this path. Locks are freed and
      /// call-context data is cleaned in finally, so they also run when CommitTransaction throws.
      /// With bReleaseLocks false, the caller keeps the locks and must free them later, for example
      /// through FreeLocks.
      /// </summary>
      private void DoCommit(Guid trId, bool bReleaseLocks)
      {
        CmAssert.AssertFalse(IsImplicitTransaction(trId));

        mTransactionManager.CheckValidTransaction(trId);

        try
        {
          mTransactionManager.mTransactionComponent.CommitTransaction(trId);
        }
        finally
        {
          if (bReleaseLocks)
            mTransactionManager.mLockManager.FreeLocks(trId);

          CmCallContext.Current.CleanTransactionData();
        }
      }

      public void Rollback(Guid trId)
      {
        DoRollback(trId, true);
      }

      public void RollbackWithoutReleasingLocks(Guid trId)
      {
        DoRollback(trId, false);
      }

      /// <summary>
      /// Same flow as DoCommit, but the log thread context is also cleared afterwards.
      /// </summary>
      private void DoRollback(Guid trId, bool bReleaseLocks)
      {
        CmAssert.AssertFalse(IsImplicitTransaction(trId));

        mTransactionManager.CheckValidTransaction(trId);

        try
        {
          mTransactionManager.mTransactionComponent.RollbackTransaction(trId);
        }
        finally
        {
          if (bReleaseLocks)
            mTransactionManager.mLockManager.FreeLocks(trId);

          // we clean the call context for each rollback
          CmCallContext.Current.CleanTransactionData();
          Log4NetThreadContext.Clean();
        }
      }

      public List<Guid> GetRunningTransactions()
      {
        return mTransactionManager.mTransactionComponent.GetRunningTransactions();
      }

      public List<Guid> GetRunningTransactions(uint orgId)
      {
        return mTransactionManager.mTransactionComponent.GetRunningTransactionsForOrganization(orgId);
      }

      public List<Guid> GetRunningTransactions(uint orgId, RepId repId)
      {
        return mTransactionManager.mTransactionComponent.GetRunningTransactionsForRepository(orgId, repId);
      }

      private static class IdTransaction
      {
        public static Guid GetId()
        {
          return Guid.NewGuid();
        }
      }

      TransactionManager mTransactionManager;
    }

    public class ImplicitTransaction
    {
      internal ImplicitTransaction(TransactionManager manager)
      {
        mTransactionManager = manager;
      }

      /// <summary>
      /// Only raises the per-thread usage count. Nested Create calls on one thread stack up, and
      /// Commit acts only when the count returns to zero.
      /// </summary>
      public void Create(Guid trId)
      {
        TransactionControl.IncAndGetUsageCount();
        IsImplicitTransaction(trId);
      }

      /// <summary>
      /// Example: Create twice gives a count of 2. The first Commit gives 1 and returns. The second
      /// gives 0 and commits. A Commit with no prior Create on the thread stores 0 and also
      /// commits.
      /// </summary>
      public void Commit(Guid trId)
      {
        int usage =
            TransactionControl.DecAndGetUsageCount();

        // A negative count is stored back as zero. The local value stays negative, so this call
        // does not commit.
        if (usage < 0)
          TransactionControl.ResetUsageCount();

        if (usage != 0)
          return;

        // A non-implicit id decrements the count but commits nothing here.
        if (IsImplicitTransaction(trId))
        {
          mLog.Debug("Commiting implicit transaction");

          try
          {
            // The commit always uses the shared implicit id. Its locks are freed in finally even
            // if the commit throws.
            mTransactionManager.mTransactionComponent.CommitTransaction(Constants.IMPLICIT_TRANSACTION);
          }
          finally
          {
            mTransactionManager.mLockManager.FreeLocks(Constants.IMPLICIT_TRANSACTION);
          }

          CmCallContext.Current.CleanTransactionData();
        }
      }

      /// <summary>
      /// The count is reset to zero unconditionally, discarding any nesting on this thread, even
      /// when trId is not the implicit id.
      /// </summary>
      public void Rollback(Guid trId)
      {
        TransactionControl.ResetUsageCount();

        if (IsImplicitTransaction(trId))
        {
          try
          {
            mTransactionManager.mTransactionComponent.RollbackTransaction(Constants.IMPLICIT_TRANSACTION);
          }
          finally
          {
            mTransactionManager.mLockManager.FreeLocks(Constants.IMPLICIT_TRANSACTION);
          }

          CmCallContext.Current.CleanTransactionData();
        }
      }

      TransactionManager mTransactionManager;
    }

    public class ObjectLocker
    {
      internal ObjectLocker(TransactionManager transactionManager)
      {
        mTransactionManager = transactionManager;
      }

      /// <summary>
      /// Each lock key is text built from the repository id and the object id, so locks on the same
      /// changeset from different transactions compete for the same key.
      /// </summary>
      public void LockChangeset(uint orgId, RepId repId, long changesetId, bool bExclusive, Guid trId)
      {
        string data = string.Format("RepId:{0} ChangesetId:{1}", repId, changesetId);

        mTransactionManager.mLockManager.Lock(orgId, repId, new string[] { data }, trId, bExclusive);
      }

      /// <summary>
      /// Unlike LockChangeset, the result of LockManager.Lock is returned to the caller.
      /// </summary>
      public bool LockBranch(uint orgId, RepId repId, long branchId, bool bExclusive, Guid trId)
      {
        string data = string.Format("RepId:{0} BranchId:{1}", repId, branchId);

        return mTransactionManager.mLockManager.Lock(orgId, repId, new string[] { data }, trId, bExclusive);
      }

      /// <summary>
      /// A null or empty list locks nothing. Otherwise every changeset is locked exclusively in a
      /// single Lock call.
      /// </summary>
      public void LockChangesetsInReplication(uint orgId, RepId repId, IList csets, Guid trId)
      {
        if (csets == null || csets.Count == 0)
          return;

        string[] csetsInReplica = BuildChangesetsInReplicationDatas(repId, csets);

        mTransactionManager.mLockManager.Lock(orgId, repId, csetsInReplica, trId, true);
      }

      /// <summary>
      /// Each element is cast to ChangesetInfo, so any other element type throws
      /// InvalidCastException. Keys use the changeset GUID rather than a numeric id.
      /// </summary>
      static string[] BuildChangesetsInReplicationDatas(RepId repId, IList csets)
      {
        string[] csetsInReplica = new string[csets.Count];
        for (int i = 0; i < csets.Count; i++)
          csetsInReplica[i] = string.Format("RepId:{0} CsetInReplica:{1}", repId,
              ((ChangesetInfo)csets[i]).GUID);
        return csetsInReplica;
      }

      TransactionManager mTransactionManager;
    }

    /// <summary>
    /// mLockManager is already built by its field initializer when this body runs. The nested
    /// helpers receive this manager to reach its private members.
    /// </summary>
    private TransactionManager()
    {
      mObjectLocker = new ObjectLocker(this);

      mImplicit = new ImplicitTransaction(this);
      mExplicit = new ExplicitTransaction(this);

      mTransactionComponent = new TransactionComponent();
    }

    /// <summary>
    /// Wraps the registered ITransactionOperations. Register takes the writer lock, and every call
    /// takes the reader lock, so calls run concurrently with each other but never while the
    /// component is being replaced. Waits use Timeout.Infinite.
    /// </summary>
    class TransactionComponent
    {
      internal void Register(ITransactionOperations comp)
      {
        mRWLock.AcquireWriterLock(Timeout.Infinite);
        try
        {
          mTransactionComponent = comp;
        }
        finally
        {
          mRWLock.ReleaseWriterLock();
        }
      }

      internal void CommitTransaction(Guid TransactionId)
      {
        mRWLock.AcquireReaderLock(Timeout.Infinite);
        try
        {
          mTransactionComponent.CommitTransaction(TransactionId);
        }
        finally
        {
          mRWLock.ReleaseReaderLock();
        }
      }

      internal void RollbackTransaction(Guid TransactionId)
      {
        mRWLock.AcquireReaderLock(Timeout.Infinite);
        try
        {
          mTransactionComponent.RollbackTransaction(TransactionId);
        }
        finally
        {
          mRWLock.ReleaseReaderLock();
        }
      }

      internal bool IsAlreadyFinishedTransaction(Guid trId)
      {
        mRWLock.AcquireReaderLock(Timeout.Infinite);
        try
        {
          return mTransactionComponent.IsAlreadyFinishedTransaction(trId);
        }
        finally
        {
          mRWLock.ReleaseReaderLock();
        }
      }

      internal List<Guid> FindAbandonedTransactions()
      {
        mRWLock.AcquireReaderLock(Timeout.Infinite);
        try
        {
          return mTransactionComponent.FindAbandonedTransactions();
        }
        finally
        {
          mRWLock.ReleaseReaderLock();
        }
      }

      internal List<Guid> GetRunningTransactions()
      {
        mRWLock.AcquireReaderLock(Timeout.Infinite);
        try
        {
          return mTransactionComponent.GetRunningTransactions();
        }
        finally
        {
          mRWLock.ReleaseReaderLock();
        }
      }

      internal List<Guid> GetRunningTransactionsForOrganization(uint orgId)
      {
        mRWLock.AcquireReaderLock(Timeout.Infinite);
        try
        {
          return mTransactionComponent.GetRunningTransactionsForOrganization(orgId);
        }
        finally
        {
          mRWLock.ReleaseReaderLock();
        }
      }

      internal List<Guid> GetRunningTransactionsForRepository(uint orgId, RepId repId)
      {
        mRWLock.AcquireReaderLock(Timeout.Infinite);
        try
        {
          return mTransactionComponent.GetRunningTransactionsForRepository(orgId, repId);
        }
        finally
        {
          mRWLock.ReleaseReaderLock();
        }
      }

      /// <summary>
      /// Here mTransactionComponent is presumed to be initialized
      /// through the call to Register in your app startup method.
      /// </summary>
      ITransactionOperations mTransactionComponent;
      System.Threading.ReaderWriterLock mRWLock = new System.Threading.ReaderWriterLock();
    }

    /// <summary>
    /// Keeps an implicit-transaction nesting depth for each thread id. AddOrUpdate makes each
    /// change atomic per key.
    /// </summary>
    static class TransactionControl
    {
      public static void ResetUsageCount()
      {
        mUsageByThreadId.AddOrUpdate(
          ThreadInfo.GetCurrentThreadId(),
          0,
          (_,__) => 0
        );
      }

      /// <summary>
      /// A thread with no entry gets 0 stored and returned, not -1.
      /// </summary>
      public static int DecAndGetUsageCount()
      {
        return mUsageByThreadId.AddOrUpdate(
          ThreadInfo.GetCurrentThreadId(),
          0,
          (_, oldValue) => oldValue - 1
        );
      }

      /// <summary>
      /// The first call on a thread stores and returns 1.
      /// </summary>
      public static int IncAndGetUsageCount()
      {
        return mUsageByThreadId.AddOrUpdate(
          ThreadInfo.GetCurrentThreadId(),
          1,
          (_, oldValue) => oldValue + 1
        );
      }

      /// <summary>
      /// Entries are never removed. Reset only sets them back to zero.
      /// </summary>
      static readonly ConcurrentDictionary<int, int> mUsageByThreadId = new();
    }

    /// <summary>
    /// Locks taken through ObjectLocker are held here under their transaction id until one of the
    /// FreeLocks calls releases them.
    /// </summary>
    private readonly LockManager mLockManager = new();
    private readonly TransactionComponent mTransactionComponent;
    private readonly ObjectLocker mObjectLocker;

    private readonly ExplicitTransaction mExplicit;
    private readonly ImplicitTransaction mImplicit;

    private static object mInstanceLock = new object();
    private static TransactionManager mInstance = null;
    private static readonly ILog mLog = LogManager.GetLogger("Transaction");
  }
}
