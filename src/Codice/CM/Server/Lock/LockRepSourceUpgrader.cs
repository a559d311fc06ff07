/*
 * Converts a LockRepSource into the ExtendedLockRepSource that LockOperations takes. The branch id
 * and workspace name are copied and the workspace guid is set to Guid.Empty. Each item is mapped
 * one to one, keeping its id, revision and path, with a copied revision of -1.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Server.Lock
{
    internal static class LockRepSourceUpgrader
    {
        internal static ExtendedLockRepSource UpgradeLockRepSourceToExtendedLockRepSource(LockRepSource source)
        {
            ExtendedLockRepSource extendedLockRepSource = new ExtendedLockRepSource();
            extendedLockRepSource.BranchId = source.BranchId;
            extendedLockRepSource.WorkspaceName = source.WorkspaceName;
            extendedLockRepSource.WorkspaceGuid = Guid.Empty;

            // Null items stay null, which LockExtendedItems treats as nothing to lock.
            if (source.LockItems == null)
                return extendedLockRepSource;

            extendedLockRepSource.LockItems = new ExtendedLockRepItem[source.LockItems.Length];
            for (int i = 0; i < source.LockItems.Length; i++)
            {
                extendedLockRepSource.LockItems[i] = UpgradeLockRepItemToExtendedLockRepItem(source.LockItems[i]);
            }

            return extendedLockRepSource;
        }

        static ExtendedLockRepItem UpgradeLockRepItemToExtendedLockRepItem(LockRepItem item)
        {
            return new ExtendedLockRepItem(item.ItemId, item.RevId, -1L, item.CmPath);
        }
    }
}
