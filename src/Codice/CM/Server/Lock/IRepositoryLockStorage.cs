/*
 * Contract for storing object locks per transaction: lock or unlock the whole storage, record a
 * transaction's locks, read them back, and release them.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Lock
{
    public interface IRepositoryLockStorage
    {
        void LockStorage();
        void UnlockStorage();

        void UnlockObjects(TransactionId trId);

        RepLocks GetLockedObjects(TransactionId trId);

        void LockObjects(TransactionId trId, TransactionLocks transactionLocks);
    }
}
