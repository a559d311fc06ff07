using PlasticPipe5.Codice.CM.Common;

namespace PlasticPipe5.Codice.CM.Interfaces
{
    /// <summary>
    /// Lock operations on items, outside any repository id.
    /// </summary>
    public interface ILockHandler
    {
        /// <summary>
        /// Creates a series of locks.
        /// </summary>
        /// <param name="locks">Objects that need to be locked</param>
        /// <param name="wkName">Name of the workspace from which the locks are issued</param>
        void Lock(LockItem[] locks, string wkName);

        /// <summary>
        /// Deletes a series of locks.
        /// </summary>
        /// <param name="locks">Locks to release</param>
        void UnLock(LockItem[] locks);

        /// <summary>
        /// Retrieves all the locks
        /// </summary>
        /// <returns>A list with the locks</returns>
        System.Collections.Generic.IList<LockInfo> ListLocks();
    }
}
