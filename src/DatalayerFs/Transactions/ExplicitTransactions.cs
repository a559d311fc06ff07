/*
 * Keeps an in-memory registry of explicit transactions keyed by Guid, each holding its
 * organization, repository, timeout, current status with the time it was set, and the ACLs added
 * under it. Callers register an id, query or extend it while in use, mark it pending to finish,
 * and finally finish it, which also clears its transaction files through the TransactionFiles
 * built in the constructor. Finished entries stay in the dictionary, so later use of the same id
 * raises an error instead of looking unknown, until the scheduled cleaner drops those finished
 * over a day earlier. All dictionary access is serialized on one lock object.
 */
namespace DatalayerFs.Transactions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using Codice.CM.Common;
    using Codice.CM.Server;
    using Codice.LogWrapper;

    /// <summary>
    /// Implements IScheduledActivity so the scheduler can run the finished-entry cleanup; nothing
    /// runs until InitializeOldFinishedCleaner is called.
    /// </summary>
    internal class ExplicitTransactions : IScheduledActivity
    {
        internal ExplicitTransactions(
            string storagePath,
            IActiveAlertTopic jetAlertTopic)
        {
            mTransactionFiles = new TransactionFiles(storagePath, jetAlertTopic);
        }

        internal TransactionFiles Files { get { return mTransactionFiles; } }

        /// <summary>
        /// Returns ids of every entry not yet finished, both in use and pending to finish, as a
        /// fresh list built under the lock.
        /// </summary>
        internal List<Guid> GetRunningTransactions()
        {
            List<Guid> trIdsList = new List<Guid>();

            lock (mLock)
            {
                foreach (Transaction trInfo in mExplicitTransactions.Values)
                {
                    if (trInfo.Status == TransactionStatus.Finished)
                        continue;

                    trIdsList.Add(trInfo.Id);
                }
            }

            return trIdsList;
        }

        /// <summary>
        /// ToList runs inside the lock, so the lazy LINQ query is evaluated before the lock is
        /// released rather than later by the caller.
        /// </summary>
        internal List<Guid> GetRunningTransactionsForOrganization(uint orgId)
        {
            lock (mLock)
            {
                var trIdsList = mExplicitTransactions.Values.
                    Where(trInfo => trInfo.Status != TransactionStatus.Finished &&
                                    trInfo.OrgId == orgId).
                    Select(trInfo => trInfo.Id).
                    ToList();

                return trIdsList;
            }
        }

        internal List<Guid> GetRunningTransactionsForRepository(
            uint orgId, RepId repId)
        {
            lock (mLock)
            {
                var trIdsList = mExplicitTransactions.Values.
                    Where(trInfo => trInfo.Status != TransactionStatus.Finished &&
                                    trInfo.OrgId == orgId &&
                                    trInfo.RepId.Equals(repId)).
                    Select(trInfo => trInfo.Id).
                    ToList();

                return trIdsList;
            }
        }

        /// <summary>
        /// Reports only entries pending to finish whose time in that status exceeds their timeout
        /// in milliseconds; in-use entries are never reported however old. With a 30000 ms timeout
        /// and status set 45 seconds ago, 45000 &gt; 30000 marks it abandoned, while exactly 30000
        /// does not.
        /// </summary>
        internal List<Guid> FindAbandonedTransactions()
        {
            List<Guid> abandonedTrIds = new List<Guid>();
            DateTime utcNow = DateTime.UtcNow;

            lock (mLock)
            {
                foreach (Transaction tr in mExplicitTransactions.Values)
                {
                    if (tr.Status != TransactionStatus.PendingToFinish)
                        continue;

                    TimeSpan elapsedTimeSinceStatus = utcNow - tr.StatusTime;

                    if (elapsedTimeSinceStatus.TotalMilliseconds <= tr.TimeOut)
                        continue;

                    mLog.DebugFormat("Abandoned transaction {0}. Elapsed time {1} > timeout {2} ",
                        tr.Id, elapsedTimeSinceStatus.TotalMilliseconds, tr.TimeOut);

                    abandonedTrIds.Add(tr.Id);
                }
            }

            return abandonedTrIds;
        }

        /// <summary>
        /// Argument-swapped overload that forwards to the Guid-first version.
        /// </summary>
        internal bool IsExplicitTransactionOnRep(
            RepId repId, Guid trId)
        {
            return IsExplicitTransactionOnRep(trId, repId);
        }

        /// <summary>
        /// Ids reported as implicit and unregistered ids both yield false; a registered but
        /// finished id throws instead, so a stale id cannot be reused silently.
        /// </summary>
        internal bool IsExplicitTransactionOnRep(
            Guid trId, RepId repId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return false;

            lock (mLock)
            {
                Transaction trInfo;
                if (!mExplicitTransactions.TryGetValue(trId, out trInfo))
                    return false;

                if (trInfo.Status == TransactionStatus.Finished)
                    throw BuildTryingToUseAFinishedTransactionError(trId);

                return repId.Equals(trInfo.RepId);
            }
        }

        internal bool IsExplicitTransactionRegistered(Guid trId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return false;

            lock (mLock)
            {
                Transaction trInfo;
                if (!mExplicitTransactions.TryGetValue(trId, out trInfo))
                    return false;

                if (trInfo.Status == TransactionStatus.Finished)
                    throw BuildTryingToUseAFinishedTransactionError(trId);

                return true;
            }
        }

        /// <summary>
        /// Unlike the other lookups this does not throw on finished entries; ids already removed by
        /// the cleaner give false, as unknown ids do.
        /// </summary>
        internal bool IsFinishedTransaction(Guid trId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return false;

            lock (mLock)
            {
                Transaction trInfo;
                if (!mExplicitTransactions.TryGetValue(trId, out trInfo))
                    return false;

                return trInfo.Status == TransactionStatus.Finished;
            }
        }

        /// <summary>
        /// Implicit ids are ignored. Dictionary.Add throws ArgumentException when the id is
        /// present, including a finished entry not yet cleaned, so an id cannot be registered twice
        /// while remembered.
        /// </summary>
        internal void RegisterTransaction(
            Guid trId,
            uint orgId,
            RepId repId,
            int timeoutInMs)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return;

            lock (mLock)
            {
                mExplicitTransactions.Add(
                    trId, new Transaction(trId, orgId, repId, timeoutInMs));
            }
        }

        /// <summary>
        /// An unknown id yields orgId 0 and RepId.Invalid instead of throwing; a finished one
        /// throws.
        /// </summary>
        internal void GetTransactionOrgAndRepId(
            Guid trId,
            out uint orgId,
            out RepId repId)
        {
            lock (mLock)
            {
                Transaction trInfo;
                if (!mExplicitTransactions.TryGetValue(trId, out trInfo))
                {
                    orgId = 0;
                    repId = RepId.Invalid;
                    return;
                }

                if (trInfo.Status == TransactionStatus.Finished)
                    throw BuildTryingToUseAFinishedTransactionError(trId);

                orgId = trInfo.OrgId;
                repId = trInfo.RepId;
            }
        }

        /// <summary>
        /// Does nothing for unknown or finished ids; calling it again on a pending entry restamps
        /// the StatusTime that FindAbandonedTransactions measures from.
        /// </summary>
        internal void SetTransactionAsPendingToFinish(Guid trId)
        {
            lock (mLock)
            {
                Transaction trInfo;
                if (!mExplicitTransactions.TryGetValue(trId, out trInfo))
                    return;

                if (trInfo.Status == TransactionStatus.Finished)
                    return;

                trInfo.UpdateStatus(TransactionStatus.PendingToFinish);
            }
        }

        /// <summary>
        /// Files are cleared before the lookup, so they are removed even for an id never registered
        /// here, such as an implicit one.
        /// </summary>
        internal void FinishTransaction(Guid trId)
        {
            lock (mLock)
            {
                mTransactionFiles.ClearFiles(trId);

                Transaction tr;
                if (!mExplicitTransactions.TryGetValue(trId, out tr))
                    return;

                tr.UpdateStatus(TransactionStatus.Finished);
            }
        }

        internal void AddTransactedAcl(Acl acl, Guid trId)
        {
            lock (mLock)
            {
                Transaction tr;
                if (!mExplicitTransactions.TryGetValue(trId, out tr))
                    return;

                if (tr.Status == TransactionStatus.Finished)
                    throw BuildTryingToUseAFinishedTransactionError(trId);

                tr.TransactedAcls.Add(acl);
            }
        }

        /// <summary>
        /// Returns null for unknown ids and, for registered ones, the entry's own list rather than
        /// a copy.
        /// </summary>
        internal List<Acl> GetTransactedAcls(Guid trId)
        {
            lock (mLock)
            {
                Transaction tr;
                if (!mExplicitTransactions.TryGetValue(trId, out tr))
                    return null;

                if (tr.Status == TransactionStatus.Finished)
                    throw BuildTryingToUseAFinishedTransactionError(trId);

                return tr.TransactedAcls;
            }
        }

        /// <summary>
        /// Starts from the ids TransactionFiles reports as existing and drops any id still in the
        /// dictionary, whatever its status, leaving those with files but no in-memory entry. The
        /// file listing is read before taking the lock.
        /// </summary>
        internal List<Guid> GetIncompleteTransactions()
        {
            var transactions = mTransactionFiles.GetExistingTransactions();
            if (transactions.Count == 0)
                return transactions;

            lock (mLock)
            {
                if (mExplicitTransactions.Count == 0)
                    return transactions;

                // Walks backwards so RemoveAt does not shift indices still to be visited.
                for (int i = transactions.Count - 1; i >= 0; i--)
                {
                    if (mExplicitTransactions.ContainsKey(transactions[i]))
                        transactions.RemoveAt(i);
                }

                return transactions;
            }
        }

        /// <summary>
        /// Period is 6 * 60 * 60 * 1000 = 21,600,000 ms, six hours.
        /// </summary>
        internal void InitializeOldFinishedCleaner()
        {
            ActivityScheduler.Get().RegisterActivity(this,
                TIME_TO_CLEANUP_OLD_TRANSACTIONS_IN_MS,
                "jet ExplicitTransactions");
        }

        private static Exception BuildTryingToUseAFinishedTransactionError(Guid trId)
        {
            return new Exception(string.Format(
                "Trying to use a previously finished transaction {0}. Aborting operation",
                trId));
        }

        void IScheduledActivity.Execute(CancellationToken cancellationToken)
        {
            CleanOldFinishedTransactions(cancellationToken);
        }

        /// <summary>
        /// Removes finished entries whose status was set more than one day ago: one finished 30
        /// hours ago goes, one finished 20 hours ago waits for a later run. With a six-hour period
        /// an entry may linger about 30 hours.
        /// </summary>
        private void CleanOldFinishedTransactions(CancellationToken cancellationToken)
        {
            DateTime utcNow = DateTime.UtcNow;
            TimeSpan oldThreshold = TimeSpan.FromDays(1);

            lock (mLock)
            {
                // Ids are gathered first and removed afterwards so the dictionary is not changed
                // while its values are enumerated; cancellation returns before any removal.
                IList<Guid> oldFinished = new List<Guid>();
                foreach (Transaction tr in mExplicitTransactions.Values)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    if (tr.Status != TransactionStatus.Finished)
                        continue;

                    TimeSpan elapsedTimeSinceLastStatus = utcNow - tr.StatusTime;
                    if (elapsedTimeSinceLastStatus <= oldThreshold)
                        continue;

                    oldFinished.Add(tr.Id);
                }

                foreach (Guid trId in oldFinished)
                {
                    mExplicitTransactions.Remove(trId);
                }
            }
        }

        private readonly Dictionary<Guid, Transaction> mExplicitTransactions =
            new Dictionary<Guid, Transaction>();

        /// <summary>
        /// Guards mExplicitTransactions and the Transaction objects in it; FinishTransaction also
        /// holds it while clearing files.
        /// </summary>
        private object mLock = new object();
        private TransactionFiles mTransactionFiles;

        private const int TIME_TO_CLEANUP_OLD_TRANSACTIONS_IN_MS = 6 * 60 * 60 * 1000;

        private static readonly ILog mLog = LogManager.GetLogger("Transaction");

        /// <summary>
        /// Identity, scope and timeout are fixed at construction; status and StatusTime change only
        /// through UpdateStatus.
        /// </summary>
        private class Transaction
        {
            internal Transaction(Guid id, uint orgId, RepId repId, int timeout)
            {
                mId = id;
                mOrgId = orgId;
                mRepId = repId;
                mTimeOut = timeout;
            }

            internal Guid Id { get { return mId; } }
            internal RepId RepId { get { return mRepId; } }
            internal uint OrgId { get { return mOrgId; } }

            internal List<Acl> TransactedAcls { get { return mTransactedAcls; } }
            internal TransactionStatus Status { get { return mStatus; } }
            internal DateTime StatusTime { get { return mStatusTime; } }
            internal int TimeOut { get { return mTimeOut; } }

            /// <summary>
            /// Finished is terminal: once set, later calls change neither status nor time. Each
            /// accepted change restamps StatusTime with the current UTC time.
            /// </summary>
            internal void UpdateStatus(TransactionStatus status)
            {
                if (mStatus == TransactionStatus.Finished)
                    return;

                mStatus = status;
                mStatusTime = DateTime.UtcNow;
            }

            /// <summary>
            /// Starts as InUse, the enum's zero value, with StatusTime taken at construction.
            /// </summary>
            TransactionStatus mStatus;
            DateTime mStatusTime = DateTime.UtcNow;

            readonly Guid mId;
            readonly RepId mRepId;
            readonly uint mOrgId;
            readonly int mTimeOut;

            readonly List<Acl> mTransactedAcls = new List<Acl>();
        }

        private enum TransactionStatus : byte
        {
            InUse = 0,
            PendingToFinish = 1,
            Finished = 3
        }

    }
}
