/*
 * Serves branch operations through the data query and data store factories. Branches are stored by
 * short name under a parent id. GetShortName strips the path from incoming names, and
 * GetBranchName or WithFullName rebuild the slash path from the stored parents before a BranchInfo
 * is returned. Delete, promote, rename and head updates first load the branch through
 * GetExistingBranch, which throws when it is missing. Delete and promote then lock in the
 * transaction before changing the store. Create, delete, rename and a non-empty promote end with
 * an audit entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.Audit;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    /// <summary>
    /// Server-side branch operations. Branches are stored under their short name and a parent id;
    /// the BranchInfo objects handed out carry the full name ("/main/task").
    /// </summary>
    public class BranchHandler : IChain, IServerBranchHandler, ICmService
    {
        public void Chain(object dst, string interfaceName)
        {
            // Only the first IServerBranchHandler destination is kept; later ones are ignored.
            if (interfaceName == "IServerBranchHandler" && mChained == null)
                mChained = (IServerBranchHandler)dst;
        }

        /// <summary>
        /// Synchronized locks the instance, so concurrent callers set the flag only once;
        /// ShutdownService just clears it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitService()
        {
            if (mbIsInitialized)
                return;

            mbIsInitialized = true;
        }

        public void ShutdownService()
        {
            mbIsInitialized = false;
        }

        public BranchInfo CreateBranch(
            uint orgId,
            BranchInfo info,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Forwards with 0 time ticks.
            return CreateBranch(orgId, info, 0, author, trId, user, clientMachine);
        }

        public BranchInfo CreateBranch(
            uint orgId,
            BranchInfo info,
            ulong utcTimeTicks,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The path is cut to the short name, so "/main/task" becomes "task". The parent comes
            // from ParentBranch, not from the path.
            return DoCreateBranch(
                orgId, info.RepId, info.Changeset, GetShortName(info.Name), info.ParentBranch,
                info.GUID, info.Comment, utcTimeTicks, author, user, clientMachine);
        }

        /// <summary>
        /// A child branch starts at csetId; -1 takes the head of the parent branch. The new branch
        /// has no changesets of its own, so its head is that base changeset.
        /// </summary>
        internal static BranchInfo DoCreateBranch(
            uint orgId,
            RepId repId,
            long csetId,
            string name,
            long parentBranchId,
            Guid guid,
            string comment,
            ulong utcTimeTicks,
            SEID author,
            SEID user,
            string clientMachine)
        {
            IDataQuery query = DataQueryFactory.Get();

            // -1 means a top-level branch; in that case csetId is passed on without being checked
            // or resolved.
            if (parentBranchId != -1)
            {
                BranchInfo parent = query.GetBranchInfo(
                    orgId, repId, parentBranchId, Constants.IMPLICIT_TRANSACTION);

                if (parent == null)
                    throw new CmException("BR_NOT_FOUND", parentBranchId);

                if (csetId == -1)
                    csetId = query.GetLastChangesetOnBranch(orgId, repId, parentBranchId);
                else
                    ExistingCsetChecker.CheckChangesetExists(
                        orgId, repId, csetId, "CHANGESET_DOESNTEXIST");
            }

            // Names are unique per parent only, so "task" may exist under two different parents.
            // The error shows the full name.
            if (query.GetBranchByNameAndParent(orgId, repId, name, parentBranchId) != null)
            {
                throw new CmException(
                    "BRANCH_ALREADY_EXISTS", GetBranchName(orgId, repId, name, parentBranchId));
            }

            CreateImportAuthor.ForRepId(orgId, repId, user, author);

            // A null author falls back to the user, and a null comment is stored as empty.
            BranchInfo result = SecurityManager.SecurityFactory.GetObjectCreator().CreateBranch(
                orgId, repId, csetId, name, parentBranchId, guid,
                comment ?? string.Empty, utcTimeTicks, author != null ? author : user);

            // The name is stored short but returned full, so the caller gets "/main/task".
            result.Name = GetBranchName(orgId, repId, name, parentBranchId);

            Audit.Log.Write(AuditEvent.BranchChange, orgId, repId, user, clientMachine,
                "New branch: {0} ({1})", result.Name, result.Id);

            return result;
        }

        public bool CheckBranchExists(
            uint orgId, BranchInfo info, Guid trId, SEID user, string clientMachine)
        {
            // Uses the short name with info.ParentBranch, so the path in info.Name does not choose
            // the parent.
            return DataQueryFactory.Get().GetBranchByNameAndParent(
                orgId, info.RepId, GetShortName(info.Name), info.ParentBranch) != null;
        }

        public void DeleteBranch(
            uint orgId,
            RepId repId,
            long branchId,
            DeleteBranchOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            IDataQuery query = DataQueryFactory.Get();

            // Throws BR_NOT_FOUND for a missing branch before any other check runs.
            BranchInfo brInfo = GetExistingBranch(orgId, repId, branchId, trId);

            // The main branch is found by its internal GUID, not by its name.
            if (branchId == GetMainBranchId(orgId, repId))
                throw new CmException("CANT_DELETE_MAIN_BRANCH", brInfo.Name);

            // Child branches block the delete whatever the options say.
            List<BranchInfo> children = query.GetChildBranches(orgId, repId, branchId);
            if (children != null && children.Count > 0)
                throw new CmException("CANT_REMOVE_BRANCH_WITH_CHILD_BRANCHES", brInfo.Name);

            // The branch is locked for the transaction before its contents are checked and
            // removed.
            TransactionManager.Get().Locker.LockBranch(orgId, repId, branchId, true, trId);

            // A branch with changesets needs IncludeChangesets. Those changesets are deleted one
            // by one, newest first, before the branch itself is removed.
            if (!query.IsBranchEmpty(orgId, repId, branchId))
            {
                if (!options.HasFlag(DeleteBranchOptions.IncludeChangesets))
                    throw new CmException("CANT_DELETE_NOT_EMPTY_BRANCH", brInfo.Name);

                DeleteChangesets(orgId, repId, branchId, trId, user, clientMachine);
            }

            DataStoreFactory.Get().DeleteBranchFull(orgId, repId, branchId);

            Cloud.ServerPartialUsage.RemoveBranch(orgId, repId);

            TrackEvent.TrackDeleteBranch(orgId, user, options);

            Audit.Log.Write(AuditEvent.BranchDelete, orgId, repId, user, clientMachine,
                "Branch deleted: {0} ({1})", brInfo.Name, branchId);
        }

        /// <summary>
        /// Moves the changesets of the branch onto its parent and removes the branch. Only
        /// possible when the parent did not move since the branch base. Returns the new head of
        /// the parent.
        /// </summary>
        public long PromoteBranch(
            uint orgId, RepId repId, long branchId, Guid trId, SEID user, string clientMachine)
        {
            IDataQuery query = DataQueryFactory.Get();

            BranchInfo brInfo = GetExistingBranch(orgId, repId, branchId, trId);

            // A top-level branch has no parent to move onto.
            if (brInfo.ParentBranch == -1)
                throw new CmException("BRANCH_PROMOTE_NO_PARENT", brInfo.Name);

            List<BranchInfo> children = query.GetChildBranches(orgId, repId, branchId);
            if (children != null && children.Count > 0)
                throw new CmException("BRANCH_PROMOTE_HAS_CHILDREN", brInfo.Name);

            // Both branches are locked, because the parent's head moves and the branch is deleted.
            TransactionManager.Get().Locker.LockBranch(orgId, repId, branchId, true, trId);
            TransactionManager.Get().Locker.LockBranch(orgId, repId, brInfo.ParentBranch, true, trId);

            // Read after both locks are taken.
            long parentHead = query.GetLastChangesetOnBranch(orgId, repId, brInfo.ParentBranch);

            List<ChangesetInfo> csets = query.GetChangesetsOnBranch(orgId, repId, branchId);
            // An empty branch is simply deleted, and the parent's head is returned unchanged.
            if (csets == null || csets.Count == 0)
            {
                DataStoreFactory.Get().DeleteBranchFull(orgId, repId, branchId);
                return parentHead;
            }

            // First and last are chosen by smallest and largest id, not by list position: for ids
            // 15, 12 and 18, first is 12 and last is 18.
            ChangesetInfo first = csets[0];
            ChangesetInfo last = csets[0];
            foreach (ChangesetInfo cset in csets)
            {
                if (cset.ChangesetId < first.ChangesetId)
                    first = cset;
                if (cset.ChangesetId > last.ChangesetId)
                    last = cset;
            }

            // The oldest changeset must sit directly on the parent's head. If that changeset's
            // parent is cs 10 but the parent branch's head is now 11, the promote fails with
            // BRANCH_PROMOTE_CONFLICT.
            if (first.ParentId != parentHead)
                throw new CmException("BRANCH_PROMOTE_CONFLICT", brInfo.Name);

            ICollection<long> csetsToMove = query.GetMoveCandidates(orgId, repId, first);

            ChangesetManager.HandleSmartLocksForChangesetMove(
                orgId, repId, branchId, brInfo.ParentBranch, first.ParentId,
                first.ChangesetId, last.ChangesetId, true, trId, user, clientMachine);

            IDataStore store = DataStoreFactory.Get();

            store.MoveChangeset(
                orgId, repId, first, csetsToMove, last.ChangesetId, brInfo.ParentBranch, trId);

            // The parent's head becomes the branch's last changeset, which is also the value
            // returned.
            store.UpdateBranchHead(orgId, repId, brInfo.ParentBranch, last.ChangesetId, trId);

            // The branch is removed only after its changesets have moved.
            store.DeleteBranchFull(orgId, repId, branchId);

            Audit.Log.Write(AuditEvent.BranchChange, orgId, repId, user, clientMachine,
                "Branch promoted: {0} ({1}), new head cs:{2}", brInfo.Name, branchId, last.ChangesetId);

            return last.ChangesetId;
        }

        public void RenameBranch(
            uint orgId,
            RepId repId,
            long branchId,
            string newName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            BranchInfo brInfo = GetExistingBranch(orgId, repId, branchId, trId);

            // Only the last segment is used and the parent stays the same, so a rename never moves
            // a branch: "/other/x" given for a branch under main makes it "x" under main.
            string newShortName = GetShortName(newName);

            if (DataQueryFactory.Get().GetBranchByNameAndParent(
                    orgId, repId, newShortName, brInfo.ParentBranch) != null)
            {
                throw new CmException(
                    "BRANCH_ALREADY_EXISTS",
                    GetBranchName(orgId, repId, newShortName, brInfo.ParentBranch));
            }

            DataStoreFactory.Get().RenameBranch(orgId, repId, branchId, newShortName);

            // Logs the old full name and the new short name.
            Audit.Log.Write(AuditEvent.BranchChange, orgId, repId, user, clientMachine,
                "Branch '{0}' renamed to '{1}' ({2})", brInfo.Name, newShortName, branchId);
        }

        public BranchInfo GetBranchInfo(
            uint orgId, RepId repId, Guid brGuid, Guid trId, SEID user, string clientMachine)
        {
            // An unknown GUID gives null, which WithFullName passes through.
            BranchInfo result = DataQueryFactory.Get().GetBranchInfoFromGuid(
                orgId, repId, brGuid, trId);

            return WithFullName(orgId, repId, result);
        }

        public BranchInfo GetBranchInfo(
            uint orgId, RepId repId, long branchId, Guid trId, SEID user, string clientMachine)
        {
            return DoGetBranchInfo(orgId, repId, branchId, trId);
        }

        public List<BranchInfo> GetBranchInfos(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Names stay as the query returns them; no full name is built here.
            return DataQueryFactory.Get().GetBranchInfos(orgId, repId, branchIds, trId);
        }

        /// <summary>
        /// The name is a full one ("/main/task"); each level is looked up under the previous one.
        /// Returns null when any level is missing.
        /// </summary>
        public BranchInfo GetBranchInfoByName(
            uint orgId,
            RepId repId,
            string branchName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (string.IsNullOrEmpty(branchName))
                return null;

            IDataQuery query = DataQueryFactory.Get();

            BranchInfo current = null;
            long parentId = -1;

            // Empty segments are dropped, so "/main/task", "main/task" and "//main//task" all look
            // up "main" under -1, then "task" under main's id.
            foreach (string level in branchName.Split(
                new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                current = query.GetBranchByNameAndParent(orgId, repId, level, parentId);

                if (current == null)
                    return null;

                parentId = current.Id;
            }

            // The returned name is rebuilt from the stored parents, not copied from the argument.
            return WithFullName(orgId, repId, current);
        }

        public BranchInfo[] GetBranchList(
            uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            List<BranchInfo> branches = DataQueryFactory.Get().GetBranchInfoList(orgId, repId);

            // A null list gives an empty array.
            if (branches == null)
                return new BranchInfo[0];

            // Each branch with a parent costs one more query, for the parent's full name.
            foreach (BranchInfo branch in branches)
                WithFullName(orgId, repId, branch);

            return branches.ToArray();
        }

        public BranchInfo GetMainBranch(
            uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            long mainBranchId = GetMainBranchId(orgId, repId);

            // -1 means no branch carries the main GUID.
            if (mainBranchId == -1)
                return null;

            return DoGetBranchInfo(orgId, repId, mainBranchId, trId);
        }

        public void UpdateBranchHead(
            uint orgId,
            RepId repId,
            long branchId,
            long changesetId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Both the branch and the changeset must exist before the head is written.
            GetExistingBranch(orgId, repId, branchId, trId);

            ExistingCsetChecker.CheckChangesetExists(
                orgId, repId, changesetId, "CHANGESET_DOESNTEXIST");

            DataStoreFactory.Get().UpdateBranchHead(orgId, repId, branchId, changesetId, trId);
        }

        public bool IsBranchEmpty(
            uint orgId, RepId repId, long branchId, Guid trId, SEID user, string clientMachine)
        {
            return DataQueryFactory.Get().IsBranchEmpty(orgId, repId, branchId);
        }

        /// <summary>
        /// A hidden branch carries a realization of the internal hidden-branch attribute; the
        /// find queries leave such branches out.
        /// </summary>
        public void HideBranches(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            IDataStore store = DataStoreFactory.Get();

            // The attribute is created on first use, so hiding always has an attribute to point
            // at.
            long attId = store.GetInternalAttributeIdFromGuidOrCreateNew(
                orgId, repId, InternalAttributes.HiddenBranch.Name,
                InternalAttributes.HiddenBranch.Guid, user);

            foreach (long branchId in branchIds)
            {
                // Each id is checked in turn; a missing one throws BR_NOT_FOUND.
                GetExistingBranch(orgId, repId, branchId, trId);

                // The value is "true" in lowercase, stamped with the current time. Hiding a branch
                // twice updates its value.
                store.CreateOrUpdateValueForAttributeRealization(
                    orgId, repId, attId, branchId, bool.TrueString.ToLowerInvariant(),
                    user, SystemDateTime.GetFullTimestamp());
            }
        }

        public void UnhideBranches(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Unhiding only looks the attribute up and never creates it. -1 means it was never
            // created, so no branch is hidden and nothing is done.
            long attId = DataQueryFactory.Get().GetAttributeIdFromGuid(
                orgId, repId, InternalAttributes.HiddenBranch.Guid);

            if (attId == -1)
                return;

            DataStoreFactory.Get().RemoveAttributeRealizations(orgId, repId, attId, branchIds);
        }

        /// <summary>
        /// The branch as stored, with its full name; null when it does not exist.
        /// </summary>
        internal static BranchInfo DoGetBranchInfo(uint orgId, RepId repId, long branchId, Guid trId)
        {
            BranchInfo result = DataQueryFactory.Get().GetBranchInfo(orgId, repId, branchId, trId);

            return WithFullName(orgId, repId, result);
        }

        /// <summary>
        /// The full name of a branch named name under parentBranchId: "/main" for a top-level
        /// "main", "/main/task" for "task" under it.
        /// </summary>
        internal static string GetBranchName(
            uint orgId, RepId repId, string name, long parentBranchId)
        {
            // The name may already be full. Shortening it first keeps "/main/task" under main from
            // becoming "/main/main/task".
            string shortName = GetShortName(name);

            if (parentBranchId == -1)
                return BRANCH_SEPARATOR + shortName;

            // Parent full name plus separator: parent "/main" and name "task" give "/main/task".
            return DataQueryFactory.Get().GetFullBranchName(orgId, repId, parentBranchId)
                + BRANCH_SEPARATOR + shortName;
        }

        static BranchInfo WithFullName(uint orgId, RepId repId, BranchInfo branch)
        {
            if (branch == null)
                return null;

            // Changes the given object in place and returns that same object.
            branch.Name = GetBranchName(orgId, repId, branch.Name, branch.ParentBranch);
            return branch;
        }

        static string GetShortName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            // Keeps what follows the last '/': "/main/task" gives "task", "task" stays as it is,
            // and "main/" gives an empty string.
            int index = name.LastIndexOf(BRANCH_SEPARATOR);
            return index < 0 ? name : name.Substring(index + 1);
        }

        static long GetMainBranchId(uint orgId, RepId repId)
        {
            // Main is the branch holding the fixed internal main GUID.
            return DataQueryFactory.Get().GetObjectIdFromGuid(
                orgId, repId, InternalGuids.MainBranch, ObjectType.Branch);
        }

        static BranchInfo GetExistingBranch(uint orgId, RepId repId, long branchId, Guid trId)
        {
            BranchInfo result = DoGetBranchInfo(orgId, repId, branchId, trId);

            if (result == null)
                throw new CmException("BR_NOT_FOUND", branchId);

            return result;
        }

        /// <summary>
        /// Newest first, so each deleted changeset has no children left on the branch.
        /// </summary>
        static void DeleteChangesets(
            uint orgId, RepId repId, long branchId, Guid trId, SEID user, string clientMachine)
        {
            List<ChangesetInfo> csets =
                DataQueryFactory.Get().GetChangesetsOnBranch(orgId, repId, branchId);

            csets.Sort((a, b) => b.ChangesetId.CompareTo(a.ChangesetId));

            foreach (ChangesetInfo cset in csets)
            {
                // Throws CANT_DELETE_CHANGESET at the first changeset that can't be deleted.
                if (!ChangesetManager.DeleteChangeset(
                        orgId, repId, cset.ChangesetId, trId, user, clientMachine))
                    throw new CmException("CANT_DELETE_CHANGESET", cset.ChangesetId);
            }
        }

        const string BRANCH_SEPARATOR = "/";

        IServerBranchHandler mChained;
        /// <summary>
        /// Set by InitService and cleared by ShutdownService.
        /// </summary>
        bool mbIsInitialized;

        static readonly ILog mLog = LogManager.GetLogger("BranchHandler");
    }
}
