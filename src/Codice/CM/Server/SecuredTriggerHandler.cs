/*
 * Keeps a per-transaction record of add and check-in operations for later trigger use, works out
 * which branch a replication package carries, and guards trigger management calls with permission
 * checks. PendingTriggerCache is one shared dictionary from transaction id to a list of operation
 * records, and a ReaderWriterLock guards every access to it. Callers register records, read them
 * back by transaction id and then clean the entry. SecuredTriggerHandler must first be linked to
 * another IServerTriggerHandler through Chain. Each of its calls checks permissions, forwards to
 * that handler and filters what it returns by view permission; with no handler linked, calls
 * return null or do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Timers;
using System.Xml.Schema;

using log4net;

using PlasticPipe.Server;


using Codice.CM.Common;
using Codice.CM.Common.Serialization.Replication;

using Codice.CM.Interfaces;

using Codice.CM.Triggers;


using Codice.CM.Server.Serialization.Replication;

using SecurityManager;

using Codice.CM.ConfigureHelper;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server
{
    /// <summary>
    /// Process-wide map from transaction id to the operation records registered during that
    /// transaction, kept in the order they were registered.
    /// </summary>
    internal class PendingTriggerCache
    {
        /// <summary>
        /// Builds the single instance on the first call; later calls return that same object.
        /// </summary>
        internal static PendingTriggerCache Get() {
            if (mInstance == null) {
                mInstance = new PendingTriggerCache();
            }
            return mInstance;
        }

        PendingTriggerCache() {
            mPendingTriggerData = new Dictionary<Guid, List<TriggerOperationData>>();
            mLock = new ReaderWriterLock();
        }

        /// <summary>
        /// Packs the add details into a TriggerAddData and appends it to the list for trId. The
        /// first registration for a transaction creates that list.
        /// </summary>
        internal void RegisterPendingAddTrigger(RepId repId, long brId, Guid trId,
            List<ChangedItem> items, string comment) {
            TriggerAddData data = new TriggerAddData();
            data.RepId = repId;
            data.BrId = brId;
            data.Items = items;
            data.Comment = comment;

            DoAddPendingTriggerData(trId, data);
        }

        /// <summary>
        /// Works like the add registration, but also records the created changeset id, the
        /// changeset string and the pending merge links.
        /// </summary>
        internal void RegisterPendingCheckInTrigger(RepId repId, long brId, Guid trId, 
            List<ChangedItem> items, long createdChangesetId,
            string csets, string comment, PendingMergeLink[] pendingMergeLinks)
        {
            // A branch id of -1 is treated as a shelveset and nothing is recorded, so a
            // transaction that only shelved has no entry and reads back as null.
            if (IsShelveset(brId))
                return;

            TriggerCheckInData data = new TriggerCheckInData();
            data.RepId = repId;
            data.BrId = brId;
            data.Items = items;
            data.Comment = comment;
            data.CreatedChangesetId = createdChangesetId;
            data.Changesets = csets;
            data.MergeLinks = pendingMergeLinks;

            DoAddPendingTriggerData(trId, data);
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, or null when nothing was registered for
        /// trId. The reader lock covers only the lookup.
        /// </summary>
        internal IList GetPendingTriggerData(Guid trId) {
            // A timeout of -1 waits for the lock without limit.
            mLock.AcquireReaderLock(-1);

            try {
                List<TriggerOperationData> result;

                if (mPendingTriggerData.TryGetValue(trId, out result))
                    return result;

                return null;
            } finally {
                mLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Removing an id that is not present does nothing, because Dictionary.Remove returns false
        /// rather than throwing.
        /// </summary>
        internal void CleanPendingTriggerData(Guid trId) {
            mLock.AcquireWriterLock(-1);

            try {
                mPendingTriggerData.Remove(trId);
            } finally {
                mLock.ReleaseWriterLock();
            }
        }

        internal bool Contains(Guid trId) {
            mLock.AcquireReaderLock(-1);

            try {
                return mPendingTriggerData.ContainsKey(trId);
            } finally {
                mLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// The writer lock makes the check for a list, its creation and the append one step. Two
        /// first registrations for the same transaction therefore cannot each create a list.
        /// </summary>
        void DoAddPendingTriggerData(Guid trId, TriggerOperationData data) {
            mLock.AcquireWriterLock(-1);

            try {
                if (!mPendingTriggerData.ContainsKey(trId))
                    mPendingTriggerData.Add(trId, new List<TriggerOperationData>());

                mPendingTriggerData[trId].Add(data);
            } finally {
                mLock.ReleaseWriterLock();
            }
        }

        static bool IsShelveset(long brId)
        {
            return brId == -1;
        }

        static PendingTriggerCache mInstance;

        Dictionary<Guid, List<TriggerOperationData>> mPendingTriggerData;
        ReaderWriterLock mLock;
    }

    /// <summary>
    /// Fields shared by every recorded operation; each subclass adds its own item list and extra
    /// data.
    /// </summary>
    internal class TriggerOperationData
    {
        internal RepId RepId;
        internal long BrId;
        internal string Comment;
    }

    internal class TriggerAddData : TriggerOperationData
    {
        internal List<ChangedItem> Items;
    }

    internal class TriggerCheckInData : TriggerOperationData
    {
        internal List<ChangedItem> Items;
        internal long CreatedChangesetId;
        internal string Changesets;
        internal PendingMergeLink[] MergeLinks;
    }

    /// <summary>
    /// Picks the replicated branch from a package. A single branch is returned as it is. When the
    /// package holds several branches and no changesets, it returns the branch that no other branch
    /// names as parent. When changesets are present, it returns the one branch that owns all
    /// complete changesets. The chosen branch then gets its full path as its name.
    /// </summary>
    static class ReplicatedBranchFromPackageCalculator
    {
        internal static BranchInfo GetReplicatedBranch(PackageReader packReader)
        {
            var branches = packReader.ReadObjects(ObjectIndex.Branches);
            if (branches == null || branches.Count == 0)
                return null;

            if (branches.Count == 1)
                return (BranchInfo)branches[0];

            var changesets = packReader.ReadObjects(ObjectIndex.Changesets);

            // For example, branches main and main/task with no changesets select task as the leaf.
            // With complete changesets only on main, main is selected.
            BranchInfo rootORCompletedChangesetsBranch = changesets == null || changesets.Count == 0 ?
                    GetBranchWithoutChildren(branches) :
                    GetCompletedChangesetsBranch(branches, changesets);

            if (rootORCompletedChangesetsBranch == null)
                return null;

            // Overwrites Name on the BranchInfo object read from the package, so any later use of
            // that object sees the full path.
            rootORCompletedChangesetsBranch.Name = GetFullBranchName(
                rootORCompletedChangesetsBranch, branches);

            return rootORCompletedChangesetsBranch;
        }

        /// <summary>
        /// Collects every parent id and then returns the first branch, in list order, whose own id
        /// is not among them. For example, with main (id 1, parent -1) and task (id 2, parent 1),
        /// the parent set is {-1, 1}, so task is returned.
        /// </summary>
        static BranchInfo GetBranchWithoutChildren(IList branches)
        {
            HashSet<long> parentBrIds = new HashSet<long>();

            foreach (BranchInfo branchInfo in branches)
            {
                parentBrIds.Add(branchInfo.ParentBranch);
            }

            foreach (BranchInfo branchInfo in branches)
            {
                if (!parentBrIds.Contains(branchInfo.Id))
                {
                    // Found a branch without children, which means we replicated a top level branch
                    return branchInfo;
                }
            }

            return null;
        }

        /// <summary>
        /// Only complete changesets with a non-negative branch id count, and -1 doubles as "no
        /// branch seen yet". Complete changesets on branches 5, 5 and 5 give branch 5. Changesets
        /// on 5 and 7 give null, as do no complete changesets or a branch id that is missing from
        /// the list.
        /// </summary>
        static BranchInfo GetCompletedChangesetsBranch(IList branches, IList changesets)
        {
            long completedCsetsBranchId = -1;

            foreach (ChangesetInfo changesetInfo in changesets)
            {
                if (!changesetInfo.bIsComplete)
                    continue;

                if (changesetInfo.BranchId < 0)
                    continue;

                if (completedCsetsBranchId == changesetInfo.BranchId)
                    continue;

                // We found 2 or more complete changesets under different branches
                if (completedCsetsBranchId != -1)
                {
                    return null;
                }

                completedCsetsBranchId = changesetInfo.BranchId;
            }

            if (completedCsetsBranchId == -1)
                return null;

            foreach (BranchInfo branchInfo in branches)
            {
                if (branchInfo.Id == completedCsetsBranchId)
                    return branchInfo;
            }

            return null;
        }

        /// <summary>
        /// Walks the ParentBranch links upward and prepends "/" plus each name until it reaches a
        /// branch whose parent is -1. For example, task (parent 1) under main (id 1, parent -1)
        /// gives "/task" and then "/main/task". If a parent is not in the package, the bare name
        /// without a leading slash is returned. Duplicate branch ids make Dictionary.Add throw.
        /// </summary>
        static string GetFullBranchName(BranchInfo replicatedBrInfo, IList branches)
        {
            string fullReplicatedBranchName = "/" + replicatedBrInfo.Name;

            if (replicatedBrInfo.ParentBranch == -1)
                return fullReplicatedBranchName;

            Dictionary<long,BranchInfo> branchesById = new Dictionary<long, BranchInfo>();

            foreach(BranchInfo info in branches)
            {
                branchesById.Add(info.Id, info);
            }

            BranchInfo currentBranchInfo = replicatedBrInfo;
            while (currentBranchInfo.ParentBranch != -1)
            {
                if (!branchesById.TryGetValue(
                    currentBranchInfo.ParentBranch, out currentBranchInfo))
                    return replicatedBrInfo.Name;

                fullReplicatedBranchName =
                    "/" + currentBranchInfo.Name + fullReplicatedBranchName;
            }

            return fullReplicatedBranchName;
        }
    }

    /// <summary>
    /// One link in a chain of trigger handlers. It applies access checks, and the linked handler in
    /// mChained does the actual storage and lookup.
    /// </summary>
    public class SecuredTriggerHandler : IChain, IServerTriggerHandler, ICmService
    {
        /// <summary>
        /// Keeps only the first destination offered under the IServerTriggerHandler name and
        /// ignores later ones. The cast throws if dst does not implement that interface.
        /// </summary>
        public void Chain(
            object dst,
            string interfaceName)
        {
            if (interfaceName == "IServerTriggerHandler" && mChained == null)
            {
                mChained = ((IServerTriggerHandler)dst);
            }
        }

        /// <summary>
        /// Lifecycle calls reach the linked handler only when it also implements ICmService.
        /// </summary>
        public void InitService()
        {
            if (mChained is ICmService)
            {
                ((ICmService)mChained).InitService();
            }
        }

        public void ShutdownService()
        {
            if (mChained is ICmService)
            {
                ((ICmService)mChained).ShutdownService();
            }
        }

        /// <summary>
        /// The repository-server check runs before the null-handler test, so a caller without
        /// permission gets a security exception even when no handler is linked.
        /// </summary>
        public TriggerInfo CreateTrigger(
            uint orgId,
            TriggerInfo trigger,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckRepServerPermission(orgId, Permissions.mktrigger, user, clientMachine);

            if (mChained == null)
            {
                return null;
            }

            return mChained.CreateTrigger(orgId, trigger, trId, user, clientMachine);
        }

        /// <summary>
        /// Finds the stored trigger by type, event, position and repository type to get the id for
        /// the ACL check. The rmtrigger check applies only when such a trigger is found, and the
        /// delete is forwarded either way.
        /// </summary>
        public void DeleteTrigger(
            uint orgId,
            TriggerInfo trigger,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
            {
                return;
            }

            TriggerInfo trg = mChained.GetTrigger(orgId, trigger.Type, trigger.EventType,
                trigger.Position, trigger.RepositoryType, trId, user, clientMachine);

            if (trg != null)
            {
                CheckTriggerPermission(orgId, trg.Id, Permissions.rmtrigger, user, clientMachine);
            }

            mChained.DeleteTrigger(orgId, trigger, trId, user, clientMachine);
        }

        /// <summary>
        /// GetTriggerById returns null both for a missing trigger and for one the user cannot view,
        /// and either case throws TRIGGER_NOT_EXISTS here. After that the update needs rename
        /// permission on the trigger, and a changed path also needs the repository-server check.
        /// </summary>
        public void UpdateTrigger(
            uint orgId,
            TriggerInfo trigger,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
            {
                return;
            }

            TriggerInfo storedTrigger = GetTriggerById(orgId, trigger.Id, trId, user, clientMachine);

            if (storedTrigger == null)
                throw new CmException("TRIGGER_NOT_EXISTS");

            CheckTriggerPermission(orgId, trigger.Id, Permissions.rename, user, clientMachine);

            if (trigger.Path != storedTrigger.Path)
                CheckRepServerPermission(orgId, Permissions.mktrigger, user, clientMachine);

            mChained.UpdateTrigger(orgId, trigger, trId, user, clientMachine);
        }

        /// <summary>
        /// A null result can mean the trigger does not exist or that the user lacks view
        /// permission; callers cannot tell which.
        /// </summary>
        public TriggerInfo GetTriggerById(
            uint orgId,
            long id,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
            {
                return null;
            }

            TriggerInfo triggerInfo = mChained.GetTriggerById(
                orgId, id, trId, user, clientMachine);

            if (triggerInfo == null)
                return null;

            if (!SecurityFactory.GetCheckPermission(orgId).CheckTriggerPermission(orgId,
                triggerInfo.Id, Permissions.view, user, clientMachine))
                return null;

            return triggerInfo;
        }

        public TriggerInfo GetTrigger(
            uint orgId,
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            int position,
            RepositoryType repositoryType,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
            {
                return null;
            }

            TriggerInfo triggerInfo = mChained.GetTrigger(orgId, type, subtype,
                position, repositoryType, trId, user, clientMachine);

            if (triggerInfo == null)
                return null;

            if (!SecurityFactory.GetCheckPermission(orgId).CheckTriggerPermission(orgId,
                triggerInfo.Id, Permissions.view, user, clientMachine))
                return null;

            return triggerInfo;
        }

        /// <summary>
        /// Client-side trigger types skip the per-trigger view filter, with null turned into an
        /// empty array. All other types go through FilterTriggers, which also maps null to empty.
        /// </summary>
        public TriggerInfo[] GetTriggerList(
            uint orgId,
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            RepositoryType repositoryType,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
            {
                return null;
            }

            TriggerInfo[] triggers = mChained.GetTriggerList(
                orgId, type, subtype, repositoryType, trId, user, clientMachine);

            if (IsClientSideTrigger(type))
            {
                return triggers == null ?
                    Array.Empty<TriggerInfo>() :
                    triggers;
            }

            return FilterTriggers(orgId, triggers, user, clientMachine);
        }

        public TriggerInfo[] GetFullTriggerList(
            uint orgId,
            RepositoryType repositoryType,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
            {
                return null;
            }

            TriggerInfo[] triggers = mChained.GetFullTriggerList(
                orgId, repositoryType, trId, user, clientMachine);

            return FilterTriggers(orgId, triggers, user, clientMachine);
        }

        /// <summary>
        /// The only check here is that the user may log in, using the method call registered on the
        /// current thread.
        /// </summary>
        public void ExecuteAfterTrigger(
            uint orgId,
            System.Guid triggerTrId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
            {
                return;
            }

            SecurityManager.SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            mChained.ExecuteAfterTrigger(orgId, triggerTrId, trId, user, clientMachine);
        }

        /// <summary>
        /// Copies the array into a list so the input stays untouched. The loop runs backward so
        /// each RemoveAt does not shift entries that have not been visited yet.
        /// </summary>
        static TriggerInfo[] FilterTriggers(
            uint orgId,
            TriggerInfo[] triggers,
            SEID user,
            string clientMachine)
        {
            if (triggers == null)
                return Array.Empty<TriggerInfo>();

            var result = new List<TriggerInfo>(triggers);

            for (var i = result.Count - 1; i >= 0; i--)
            {
                if (!SecurityFactory.GetCheckPermission(
                        orgId).CheckTriggerPermission(orgId, result[i].Id,
                        Permissions.view, user, clientMachine))
                    result.RemoveAt(i);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns quietly when the trigger ACL grants the permission. Otherwise it throws an ACL
        /// exception naming the trigger and the permission.
        /// </summary>
        static void CheckTriggerPermission(
            uint orgId,
            long trgId,
            Permissions permission,
            SEID user,
            string clientMachine)
        {
            if (SecurityFactory.GetCheckPermission(orgId).CheckTriggerPermission(orgId,
                trgId, permission, user, clientMachine))
                return;

            throw SecurityHandler.NewSecurityAclException(
                new SOTTrigger(trgId), permission.ToString());
        }

        /// <summary>
        /// The check passes Permissions.mktrigger whatever the argument is; the permission argument
        /// only appears in the exception text.
        /// </summary>
        static void CheckRepServerPermission(
            uint orgId,
            Permissions permission,
            SEID user,
            string clientMachine)
        {
            if (SecurityFactory.GetCheckPermission(orgId).CheckRepServerPermission(orgId,
                Permissions.mktrigger, user, clientMachine))
                return;

            throw SecurityHandler.NewSecurityAclException(
                new SOTRepositoryServer(), permission.ToString());
        }

        /// <summary>
        /// These five types are the ones treated as client-side, which GetTriggerList returns
        /// without view filtering.
        /// </summary>
        static bool IsClientSideTrigger(EnumTriggerType type)
        {
            return
                type == EnumTriggerType.clientcheckout ||
                type == EnumTriggerType.clientcheckin ||
                type == EnumTriggerType.update ||
                type == EnumTriggerType.setselector ||
                type == EnumTriggerType.mkworkspace;
        }

        /// <summary>
        /// The next handler in the chain; it stays null until Chain receives an
        /// IServerTriggerHandler.
        /// </summary>
        IServerTriggerHandler mChained;
    }
}
