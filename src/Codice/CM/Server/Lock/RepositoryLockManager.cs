/*
 * Identifies a lock-owning transaction and defines the lock lists it holds. An empty guid marks an
 * implicit transaction, which is identified instead by the id of the thread that created the
 * TransactionId. Any other guid marks an explicit transaction, and its thread id stays zero.
 * Equality compares both fields, so instances work as dictionary keys and the type also serves as
 * its own comparer.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Codice.CM.Server.Lock
{
    public class TransactionId :
        IEqualityComparer<TransactionId>,
        IEquatable<TransactionId>
    {
        readonly int mImplicitTransactionId;
        readonly Guid mExplicitTransactionId;

        public TransactionId(Guid trId)
        {
            mExplicitTransactionId = trId;
            if (!IsImplictTransaction)
                return;

            // The thread id is captured at construction, so an implicit id must be created on the
            // thread that owns the transaction, or it will not match the earlier one.
            mImplicitTransactionId = ThreadInfo.GetCurrentThreadId();
        }

        public bool IsImplictTransaction
        {
            get { return mExplicitTransactionId == Guid.Empty; }
        }

        public long ImplicitTransactionId
        {
            get { return mImplicitTransactionId; }
        }

        public Guid ExplicitTransactionId
        {
            get { return mExplicitTransactionId; }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TransactionId);
        }

        public override int GetHashCode()
        {
            if (IsImplictTransaction)
                return mImplicitTransactionId.GetHashCode();

            return mExplicitTransactionId.GetHashCode();
        }

        public bool Equals(TransactionId other)
        {
            if (other == null)
                return false;

            if (mExplicitTransactionId != other.mExplicitTransactionId)
                return false;

            return mImplicitTransactionId == other.mImplicitTransactionId;
        }

        public bool Equals(TransactionId x, TransactionId y)
        {
            if (x == null)
                return y == null;

            return x.Equals(y);
        }

        public int GetHashCode(TransactionId obj)
        {
            if (obj != null)
                return obj.GetHashCode();
            return 0;
        }
    }

    [Serializable]
    public class TransactionLocks
    {
        /// <summary>
        /// Names locked exclusively; SharedLocks holds names locked as shared.
        /// </summary>
        public List<string> ExclusiveLocks = new List<string>();
        public List<string> SharedLocks = new List<string>();
    }
}
