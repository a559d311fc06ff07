/*
 * Server lock service that lists locks through the manager from LockManagerFactory and removes
 * them by item guid. InitService must run first. It builds the set of organizations with legacy
 * locks, which is filled only on cloud with smart locks enabled and is otherwise empty. It passes
 * that set to SmartLocksEnabledForOrganization and initializes the factory from the result.
 * Per-repository listing returns nothing for non-VCS repositories and narrows results by a branch
 * id derived from the working branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.Lock;

namespace Codice.CM.Server {
    public class LockHandler : IChain, ICmService, IServerLockHandler {
        public void Chain(object dst, string interfaceName) {
            if (interfaceName != "IServerLockHandler") {
                return;
            }

            if (mChained != null) {
                return;
            }

            mChained = (IServerLockHandler)dst;
        }

        /// <summary>
        /// The synchronized guard stops concurrent callers from initializing the factories twice.
        /// After ShutdownService clears the flag, a new InitService runs the setup again.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitService() {
            if (mbIsInitialized) {
                return;
            }

            HashSet<uint> organizationsWithLegacyLocks = new HashSet<uint>();
            if (ServerConf.Get().IsCloud2() && ServerConf.Get().IsSmartLocksEnabled()) {
                organizationsWithLegacyLocks = ReadOrganizationsWithLegacyLocks.Read(CloudConfigFolder.GetCloudConfigFolder());
            }

            SmartLocksEnabledForOrganization.Initialize(organizationsWithLegacyLocks);
            LockManagerFactory.Initialize(SmartLocksEnabledForOrganization.Get());
            mbIsInitialized = true;
        }

        public void ShutdownService() {
            mbIsInitialized = false;
        }

        public List<LockInfo> ListAllLocks(
                uint orgId,
                ListLockOptions options,
                Guid trId,
                SEID user,
                string clientMachine) {
            // Passes RepId.Invalid and branch -1 in place of a repository and a branch; -1 is the
            // same "no branch" value that GetDestinationBranchIdForBranchId returns.
            return LockManagerFactory.GetLockManager().ListLocks(
                orgId,
                RepId.Invalid,
                options,
                -1);
        }

        public List<LockInfo> ListLocks(
                uint orgId, RepId repId, long workingBranchId,
                ListLockOptions options,
                Guid trId,
                SEID user, string clientMachine) {
            if (RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId) != RepositoryType.VCS) {
                return new List<LockInfo>(0);
            }

            return LockManagerFactory.GetLockManager().ListLocks(
                    orgId,
                    repId,
                    options,
                    GetDestinationBranchIdForBranchId(orgId, repId, workingBranchId, trId));
        }

        public void UnLock(
                uint orgId,
                LockItem[] locks,
                Guid trId,
                SEID user,
                string clientMachine) {
            // Only item guids reach the manager; the item path in each LockItem is not passed on.
            LockManagerFactory.GetLockManager().RemoveLocks(orgId,
                    locks.Select(l => l.ItemGuid).ToArray());
        }

        /// <summary>
        /// -1 maps straight to -1 with no lookup. Otherwise the result is the Id of the BranchInfo
        /// that LockOperations returns, or -1 when it returns null.
        /// </summary>
        static long GetDestinationBranchIdForBranchId(uint orgId, RepId repId, long workingBranchId, Guid trId) {
            if (workingBranchId == -1) {
                return -1;
            }

            BranchInfo workingBranchInfo = LockOperations.GetDestinationBranchForBranchId(
                orgId, repId, workingBranchId, trId, out BranchInfo destinationBranchInfo);

            if (workingBranchInfo != null) {
                return workingBranchInfo.Id;
            }

            return -1;
        }

        bool mbIsInitialized;
        IServerLockHandler mChained;
    }
}
