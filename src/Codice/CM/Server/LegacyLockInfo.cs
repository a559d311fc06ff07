/*
 * Immutable triple tying a LockItem to the raw SEID text of its owner and the workspace name that
 * holds the lock.
 */
using Codice.CM.Common;
using Codice.CM.Server.Lock;

namespace Codice.CM.Server {
    public class LegacyLockInfo {
        public readonly LockItem ItemLock;
        public readonly string SEIDData;
        public readonly string WkName;

        public LegacyLockInfo(LockItem itemLock, string seidData, string wkName) {
            ItemLock = itemLock;
            SEIDData = seidData;
            WkName = wkName;
        }
    }
}
