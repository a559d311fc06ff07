/*
 * Counts writes per organization and repository in memory and flushes the counts to
 * per-organization activity files on a background thread. For and ForRepositories only increment
 * counters under the inner lock of RepositoryWritingActivity. Start launches the thread, which
 * wakes every WRITING_ACTIVITY_FLUSH_TIMEOUT_MINUTES to take a snapshot that also clears the
 * counters and write it; Stop pulses it so it performs one last flush and exits. Start must run
 * before Stop, since Stop joins the thread it created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.ReadOnly;
using Codice.LogWrapper;
using DatalayerFs.Serializers;

namespace DatalayerFs.WritingActivity
{
    internal class RegisterWritingActivity
    {
        internal void Start()
        {
            mThread = new Thread(this.ThreadProc);
            mThread.Name = "RegisterWritingActivity";
            mThread.IsBackground = true;
            mThread.Start();
        }

        /// <summary>
        /// The flag is set and the pulse sent under mSyncLock, the same lock the thread waits on,
        /// so a waiting thread wakes, sees the pulse as a true return from Wait, and does the final
        /// flush before Stop's Join returns.
        /// </summary>
        internal void Stop()
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;
                Monitor.Pulse(mSyncLock);
            }
            mThread.Join();
        }

        internal void For(uint orgId, RepId repId)
        {
            mWritingActivity.RegisterFor(orgId, repId);
        }

        /// <summary>
        /// Organization-level writes, such as workspace shares, are counted under the fixed
        /// BackupTargetIds.RepositoriesId entry instead of a real repository.
        /// </summary>
        internal void ForRepositories(uint orgId)
        {
            mWritingActivity.RegisterFor(orgId, BackupTargetIds.RepositoriesId);
        }

        /// <summary>
        /// Takes mWriteLock so a Clean cannot run while a flush is writing.
        /// </summary>
        internal void Clean(uint orgId, RepId repId)
        {
            lock (mWriteLock)
            {
                mWritingActivity.Clean(orgId, repId);
            }
        }

        void ThreadProc()
        {
            while (true)
            {
                lock (mSyncLock)
                {
                    if (mbIsFinished)
                        break;
                    // Wait returns true only when Stop pulses: the thread then flushes once more
                    // and leaves. On a timeout it returns false, the sync lock is released, and
                    // the flush below runs before waiting again.
                    if (Monitor.Wait(mSyncLock, (int)TimeSpan.FromMinutes(WRITING_ACTIVITY_FLUSH_TIMEOUT_MINUTES).TotalMilliseconds))
                    {
                        lock (mWriteLock)
                        {
                            DumpWritingActivityToStorage(SystemDateTime.GetDateTime(), mWritingActivity);
                        }
                        mLog.Info("Thread finishing");
                        break;
                    }
                }
                lock (mWriteLock)
                {
                    DumpWritingActivityToStorage(SystemDateTime.GetDateTime(), mWritingActivity);
                }
            }

        }

        /// <summary>
        /// Each organization's rows go to a file path derived from the org and utcNow. A write
        /// failure for one organization is logged and the loop continues with the rest; the
        /// snapshot has already cleared those counts, so they are not retried.
        /// </summary>
        void DumpWritingActivityToStorage(DateTime utcNow, RepositoryWritingActivity writingActivity)
        {
            Dictionary<uint, RepositoryWritingActivityRow[]> rowsPerOrg = writingActivity.GetWritingActivity(utcNow);
            foreach (KeyValuePair<uint, RepositoryWritingActivityRow[]> rowPerOrg in rowsPerOrg)
            {
                string filePath = RepositoryWritingActivityStorage.GetFilePath(rowPerOrg.Key, utcNow);
                try
                {
                    RepositoryWritingActivityStorage.Write(rowPerOrg.Value, filePath);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error appending write activity for org {0}: {1}", rowPerOrg.Key, ex.Message);
                    mLog.DebugFormat("Stacktrace:{0}{1}", System.Environment.NewLine, ex.StackTrace);
                }
            }
        }

        Thread mThread;
        bool mbIsFinished;

        readonly RepositoryWritingActivity mWritingActivity = new RepositoryWritingActivity();
        readonly object mSyncLock = new object();
        readonly object mWriteLock = new object();

        const int WRITING_ACTIVITY_FLUSH_TIMEOUT_MINUTES = 5;

        static ILog mLog = LogManager.GetLogger("RepositoryWritingActivity");

        class RepositoryWritingActivity
        {
            /// <summary>
            /// The first registration of a repository stores 1 and each later one increments it;
            /// three calls for the same org and repository before a flush give a row with Count 3.
            /// </summary>
            internal void RegisterFor(uint orgId, RepId repId)
            {
                lock (mLock)
                {
                    Dictionary<RepId, uint> repIds;
                    if (!mWritingActivities.TryGetValue(orgId, out repIds))
                    {
                        repIds = new Dictionary<RepId, uint>();
                        mWritingActivities.Add(orgId, repIds);
                    }

                    uint writingActivityCount;
                    if (!repIds.TryGetValue(repId, out writingActivityCount))
                    {
                        repIds.Add(repId, 1);
                    }
                    else
                    {
                        repIds[repId] = ++writingActivityCount;
                    }
                }
            }

            /// <summary>
            /// Removes only the repository's counter; the organization's inner dictionary stays,
            /// even when empty, so the next snapshot can still contain that organization with an
            /// empty row array.
            /// </summary>
            internal void Clean(uint orgId, RepId repId)
            {
                lock (mLock)
                {
                    Dictionary<RepId, uint> repIds;
                    if (!mWritingActivities.TryGetValue(orgId, out repIds))
                        return;

                    repIds.Remove(repId);
                }
            }

            /// <summary>
            /// All rows of one snapshot share the same Timestamp (utcNow ticks). Building the
            /// result and clearing the counters happen under the same lock, so a registration lands
            /// either in this snapshot or in the next one.
            /// </summary>
            internal Dictionary<uint, RepositoryWritingActivityRow[]> GetWritingActivity(DateTime utcNow)
            {
                Dictionary<uint, RepositoryWritingActivityRow[]> result = new Dictionary<uint, RepositoryWritingActivityRow[]>();
                lock (mLock)
                {
                    foreach (KeyValuePair<uint, Dictionary<RepId, uint>> writingActivityPerOrg in mWritingActivities)
                    {
                        result.Add(
                            writingActivityPerOrg.Key,
                            writingActivityPerOrg.Value.Select(repoCount => new RepositoryWritingActivityRow()
                            {
                                RepId = repoCount.Key,
                                Timestamp = utcNow.Ticks,
                                Count = repoCount.Value,
                            }).ToArray());
                    }

                    mWritingActivities.Clear();
                }
                return result;
            }

            private object mLock = new object();
            private Dictionary<uint, Dictionary<RepId, uint>> mWritingActivities = new Dictionary<uint, Dictionary<RepId, uint>>();
        }

        class WritingActivityCount
        {
            internal uint OrgId;
            internal RepId RepId;
            internal uint Count;
        }
    }
}
