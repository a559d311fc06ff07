/*
 * Keeps an in-process record of explicit transaction ids in progress, each with its UTC
 * registration time, split into main operations and sub-operations. Every register and unregister
 * method ignores ids for which TransactionManager reports an implicit transaction. The nested
 * Cleaner, run as a scheduled activity, drops entries older than one day so ids that are never
 * unregistered do not accumulate. A single static lock guards both dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Codice.CM.Server
{
    public static class MultiIntanceRunningOperation
    {
        public static void RegisterOperation(Guid trId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return;

            lock (mSyncLock)
            {
                // A repeat registration just overwrites the timestamp.
                mKnownOperations[trId] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// The first registration of an id becomes the main operation, and one made while the main
        /// is still known becomes its sub-operation. Only one sub-operation per id is tracked, so a
        /// third registration only refreshes that entry's time.
        /// </summary>
        public static void RegisterMainOrSubOperation(Guid trId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return;

            lock (mSyncLock)
            {
                if (mKnownOperations.ContainsKey(trId))
                {
                    mKnownSubOperations[trId] = DateTime.UtcNow;
                    return;
                }

                mKnownOperations[trId] = DateTime.UtcNow;
            }
        }

        public static void UnregisterOperation(Guid trId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return;

            lock (mSyncLock)
            {
                mKnownOperations.Remove(trId);
            }
        }

        public static void UnregisterMainOrSubOperation(Guid trId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return;

            lock (mSyncLock)
            {
                // Mirrors the register order: a known sub-operation is removed first, so the main
                // entry survives until a second unregister call.
                if (mKnownSubOperations.Remove(trId))
                    return;

                mKnownOperations.Remove(trId);
            }
        }

        /// <summary>
        /// Applies no implicit-transaction filter; such ids are never registered, so it returns
        /// false for them.
        /// </summary>
        public static bool IsKnownOperation(Guid trId)
        {
            lock (mSyncLock)
            {
                return mKnownOperations.ContainsKey(trId)
                    || mKnownSubOperations.ContainsKey(trId);
            }
        }

        readonly static Dictionary<Guid, DateTime> mKnownOperations
            = new Dictionary<Guid, DateTime>();
        readonly static Dictionary<Guid, DateTime> mKnownSubOperations
            = new Dictionary<Guid, DateTime>();

        readonly static object mSyncLock = new object();

        public class Cleaner : IScheduledActivity
        {
            void IScheduledActivity.Execute(CancellationToken cancellationToken)
            {
                DateTime currentTime = DateTime.UtcNow;
                // For example, an entry registered at 10:00 is kept at 10:00 the next day, with
                // exactly one day elapsed, and removed at any later run.
                TimeSpan timeout = TimeSpan.FromDays(1);
                lock (mSyncLock)
                {
                    CleanOutOfDate(currentTime, timeout,
                        mKnownOperations, cancellationToken);

                    CleanOutOfDate(currentTime, timeout,
                        mKnownSubOperations, cancellationToken);
                }
            }

            static void CleanOutOfDate(DateTime currentTime, TimeSpan timeout,
                Dictionary<Guid, DateTime> operations, CancellationToken cancellationToken)
            {
                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws.
                var keysToClear = new List<Guid>();

                foreach (KeyValuePair<Guid, DateTime> operation in operations)
                {
                    // On cancellation nothing is removed from this dictionary, since removal only
                    // happens after the scan.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    TimeSpan ellapsedTime = currentTime - operation.Value;
                    if (ellapsedTime <= timeout)
                        continue;

                    keysToClear.Add(operation.Key);
                }

                foreach (Guid key in keysToClear)
                {
                    operations.Remove(key);
                }
            }
        }
    }
}
