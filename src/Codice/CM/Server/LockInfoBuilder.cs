/*
 * Converts smart lock items into legacy lock infos one to one, in the same order. Each item's guid
 * and path become a LockItem, and its User and WorkspaceName are carried over.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server {
    public static class LockInfoBuilder {
        public static List<LegacyLockInfo> BuildLegacyLockInfos(List<SmartLockItem> lockItems) {
            List<LegacyLockInfo> legacyLockInfos = new List<LegacyLockInfo>();
            foreach (SmartLockItem lockItem in lockItems) {
                legacyLockInfos.Add(new LegacyLockInfo(
                    new LockItem(lockItem.ItemGuid, lockItem.ItemPath),
                    lockItem.User,
                    lockItem.WorkspaceName));
            }

            return legacyLockInfos;
        }
    }
}
