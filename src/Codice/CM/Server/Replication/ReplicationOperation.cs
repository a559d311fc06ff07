/*
 * Base class for long-running replication operations, guarding an explicit status and a finished
 * flag with one lock. An explicitly set status, including an error, overrides the status the
 * subclass computes in DoGetStatus. Subclasses call SetAsFinished once Execute completes.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.CM.Server.Replication
{
    public abstract class ReplicationOperation : IDisposable
    {
        internal ReplicationStatus GetStatus()
        {
            lock (mLock)
            {
                if (mStatus != null)
                    return mStatus;

                // DoGetStatus runs while mLock is held, so subclass implementations must not wait
                // on anything that needs this lock.
                return DoGetStatus();
            }
        }

        internal void SetErrorStatus(Exception e)
        {
            lock (mLock)
            {
                mStatus = new ReplicationStatus();
                mStatus.Status = EnumReplicationStatus.Error;
                mStatus.ErrorException = e;
            }
        }

        internal virtual bool IsAutoCompleteNeeded { get { return false; } }

        internal bool IsFinished()
        {
            lock (mLock)
            {
                return mbIsFinished;
            }
        }

        internal void SetStatus(ReplicationStatus st)
        {
            lock (mLock)
            {
                mStatus = st;
            }
        }

        protected void SetAsFinished()
        {
            lock (mLock)
            {
                mbIsFinished = true;
            }
        }

        public abstract ReplicationOperationBasicInfo GetReplicationOperationInfo();
        public abstract RepId GetOperationRepId();

        protected abstract ReplicationStatus DoGetStatus();

        internal abstract void Cancel();

        internal abstract void Execute();

        protected object mLock = new object();
        /// <summary>
        /// Null until SetStatus or SetErrorStatus is called. Once set, GetStatus returns it instead
        /// of the subclass status.
        /// </summary>
        protected ReplicationStatus mStatus;
        private bool mbIsFinished;

        public virtual void Dispose()
        {
        }
    }
}
