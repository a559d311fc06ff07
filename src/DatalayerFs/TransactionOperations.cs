/*
 * Carries out commit and rollback of explicit transactions and passes status queries straight to
 * ExplicitTransactions. Commit checks free disk space, looks up the transaction's organization and
 * repository, and hands its files and transacted ACLs to TransactionCommitter. Only after that
 * does it finish the transaction. Rollback finishes the transaction without committing it. After a
 * commit in a repository whose type is WorkspaceStorage, a retention run is scheduled, but only
 * when a scheduler was supplied.
 */
using System;

using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.Caches;
using DatalayerFs.Transactions;
using DatalayerFs.WorkspaceRetention;

namespace DatalayerFs
{
    internal class TransactionOperations : ITransactionOperations
    {
        public TransactionOperations(
            ExplicitTransactions transactions,
            StorageFiles storageFiles,
            AclIdCache aclIdCache,
            AclCache aclCache,
            RevisionIndexCache revisionIndexCache,
            RepositoryTypeCache repositoryTypeCache,
            WorkspaceRetentionScheduler workspaceRetentionScheduler)
        {
            mTransactions = transactions;
            mStorageFiles = storageFiles;
            mRevisionIndexCache = revisionIndexCache;
            mAclIdCache = aclIdCache;
            mAclCache = aclCache;
            mRepositoryTypeCache = repositoryTypeCache;
            mWorkspaceRetentionScheduler = workspaceRetentionScheduler;
        }

        void ITransactionOperations.CommitTransaction(Guid trId)
        {
            // An id not registered as an explicit transaction returns at once, with no logging and
            // no work.
            if (!mTransactions.IsExplicitTransactionRegistered(trId))
                return;

            mLog.InfoFormat("going to commit transaction {0}", trId);

            // TickCount is in milliseconds and wraps around, but the int subtraction wraps too, so
            // the difference stays correct for spans under about 24.8 days.
            int startedAt = Environment.TickCount;

            // Checked before the commit writes anything.
            mStorageFiles.EnsureMinDiskFreeSpace();

            uint orgId;
            RepId repId;
            mTransactions.GetTransactionOrgAndRepId(trId, out orgId, out repId);
            TransactionCommitter.Commit(
                orgId, repId, trId, mTransactions.Files, mStorageFiles, mAclIdCache, mAclCache,
                mTransactions.GetTransactedAcls(trId), mRevisionIndexCache);

            // FinishTransaction runs after Commit, so if Commit throws, the transaction stays
            // registered and unfinished.
            mTransactions.FinishTransaction(trId);

            mLog.InfoFormat("transaction {0} committed in {1} ms",
                trId,
                Environment.TickCount - startedAt);

            // The scheduler is optional. When it is null, the && short-circuits and the repository
            // type is not even looked up.
            if (mWorkspaceRetentionScheduler != null &&
                mRepositoryTypeCache.Get(orgId).Get(repId) == RepositoryType.WorkspaceStorage)
            {
                mWorkspaceRetentionScheduler.Shedule(orgId, repId);
            }
        }

        void ITransactionOperations.RollbackTransaction(Guid trId)
        {
            if (!mTransactions.IsExplicitTransactionRegistered(trId))
                return;

            mLog.InfoFormat("going to rollback transaction {0}", trId);

            int startedAt = Environment.TickCount;

            // Rollback finishes the transaction without calling TransactionCommitter or checking
            // disk space.
            mTransactions.FinishTransaction(trId);

            mLog.InfoFormat("transaction {0} rolled-back in {1} ms",
                trId,
                Environment.TickCount - startedAt);
        }

        bool ITransactionOperations.IsAlreadyFinishedTransaction(Guid trId)
        {
            return mTransactions.IsFinishedTransaction(trId);
        }

        List<Guid> ITransactionOperations.FindAbandonedTransactions()
        {
            return mTransactions.FindAbandonedTransactions();
        }

        List<Guid> ITransactionOperations.GetRunningTransactions()
        {
            return mTransactions.GetRunningTransactions();
        }

        List<Guid> ITransactionOperations.GetRunningTransactionsForOrganization(uint orgId)
        {
            return mTransactions.GetRunningTransactionsForOrganization(orgId);
        }

        List<Guid> ITransactionOperations.GetRunningTransactionsForRepository(uint orgId, RepId repId)
        {
            return mTransactions.GetRunningTransactionsForRepository(orgId, repId);
        }

        internal void CleanIncompleteExplicitTransactions()
        {
            // Finishes every incomplete transaction without committing it, using the same call
            // that rollback uses.
            List<Guid> incompleteTransactions = mTransactions.GetIncompleteTransactions();

            foreach (Guid incompleteTransaction in incompleteTransactions)
                mTransactions.FinishTransaction(incompleteTransaction);
        }

        internal void RegisterTransactionPendingToFinish(Guid trId)
        {
            // Implicit transaction ids are ignored; only explicit ones are marked as pending to
            // finish.
            if (TransactionManager.IsImplicitTransaction(trId))
                return;

            mTransactions.SetTransactionAsPendingToFinish(trId);
        }

        readonly ExplicitTransactions mTransactions;
        readonly StorageFiles mStorageFiles;
        readonly RevisionIndexCache mRevisionIndexCache;
        readonly AclIdCache mAclIdCache;
        readonly AclCache mAclCache;
        readonly RepositoryTypeCache mRepositoryTypeCache;

        readonly WorkspaceRetentionScheduler mWorkspaceRetentionScheduler;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
