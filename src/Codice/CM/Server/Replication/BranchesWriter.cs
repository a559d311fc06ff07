/*
 * Writes the branches of a replication package into the destination repository. The entry method
 * sorts package branches into two groups: ones that already exist, which go to the heads pusher,
 * and ones to clone. For the clones it translates their head changesets to destination ids,
 * resolves their parent branch ids through a ParentIdTranslator, renames any whose name clashes
 * with an existing branch under the same parent, and saves them in one block-store call. The
 * ParentIdTranslator instance is shared state: its translations must be resolved before name
 * checking and writing, since both read from it. Missing source objects or unlinkable parents end
 * the write with a CmException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Data;
using Codice.CM.Data.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    internal static class BranchesWriter
    {
        /// <summary>
        /// Returns the newly created destination BranchInfo objects, or an empty list when every
        /// package branch already exists; in that case no changeset translation, name check or save
        /// takes place. The BranchInfo objects queued for cloning are changed in place: their
        /// Changeset is translated and their Name may be replaced.
        /// </summary>
        internal static List<BranchInfo> WriteBranches(
            uint orgId,
            RepId repId,
            IList packageBranches,
            Guid trId,
            SEID user,
            string clientMachine,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator,
            RepObjectReplicated repObjBuilder,
            HeadsPusher headsPusher,
            ReplicatedDataInfo replicatedData,
            System.Collections.Generic.HashSet<long> completedCsetBranches,
            ReplicationProgress progress)
        {
            // The first total counts every package branch; it is replaced below once the number of
            // branches to clone is known.
            progress.SetTotal(packageBranches.Count);
            List<BranchInfo> branchesSrc = new List<BranchInfo>();

            ProcessBranches(
                orgId,
                repId,
                packageBranches,
                objTranslator,
                headsPusher,
                branchesSrc,
                completedCsetBranches,
                trId,
                user,
                clientMachine);

            // Resets the progress total to twice the number of branches to clone, e.g. 3 new
            // branches give a total of 6; the same progress object is then handed to SaveBranches.
            progress.SetTotal(branchesSrc.Count * 2);

            if (branchesSrc.Count == 0)
                return branchesSrc;

            // Must run before WriteBranches, which copies Changeset as is: after this call each
            // queued branch holds a destination changeset id or -1.
            TranslateBranchesChangesets(
                orgId,
                repId,
                branchesSrc,
                objTranslator,
                csetTranslator);

            // Parent translations have to be resolved for every queued branch before CheckNames
            // and WriteBranches, because GetTranslatedId reads a dictionary indexer and throws
            // KeyNotFoundException for a parent id it has not seen.
            ParentIdTranslator parentIdTranslator = new ParentIdTranslator();
            parentIdTranslator.ResolveTranslations(branchesSrc, objTranslator);

            // Renaming happens after parent translation so clashes are checked against destination
            // parent ids, and before writing so the saved branches carry the final names.
            BranchNameChecker.CheckNames(
                orgId,
                repId,
                branchesSrc,
                replicatedData,
                parentIdTranslator);

            return WriteBranches(
                orgId,
                repId,
                branchesSrc,
                trId,
                objTranslator,
                repObjBuilder,
                replicatedData,
                parentIdTranslator,
                progress);
        }

        #region BranchNameChecker

        /// <summary>
        /// Detects queued branches whose name is already taken by a destination branch with the
        /// same parent and renames them with a numeric suffix, reporting each rename through
        /// replicatedData.Messages.
        /// </summary>
        static class BranchNameChecker
        {
            internal static void CheckNames(
                uint orgId,
                RepId repId,
                List<BranchInfo> branches,
                ReplicatedDataInfo replicatedData,
                ParentIdTranslator parentIdTranslator)
            {
                List<BranchName> branchesNames = GetBranchesNames(
                    branches, parentIdTranslator);

                // One query returns, out of all candidate name and parent pairs, those already
                // present; when none are, the per-branch loop is skipped entirely.
                List<BranchName> existingNames = DataQueryFactory.Get().
                    GetExistingBranchesNames(orgId, repId, branchesNames);

                if (existingNames.Count == 0)
                    return;

                foreach (BranchInfo brInfo in branches)
                {
                    long parentId = parentIdTranslator.GetTranslatedId(brInfo.ParentBranchId);

                    if (!IsBranchNameInUse(brInfo.Name, parentId, existingNames))
                        continue;

                    // Only the in-memory BranchInfo is renamed; the new name reaches the database
                    // later through WriteBranches.
                    brInfo.Name = GetNewName(
                        orgId, repId, parentId, brInfo.Name, replicatedData);
                }
            }

            /// <summary>
            /// Linear scan; a match needs both the same parent id and an exact, case-sensitive
            /// ordinal name match, so a name reused under a different parent is not a clash.
            /// </summary>
            static bool IsBranchNameInUse(
                string branchName,
                long parentId,
                IList<BranchName> namesInUse)
            {
                foreach (BranchName nameInUse in namesInUse)
                {
                    if ((nameInUse.ParentBranchId == parentId)
                        && branchName.Equals(nameInUse.Name))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Builds the name and parent pairs for the batch existence query, with parents already
            /// mapped to destination ids.
            /// </summary>
            static List<BranchName> GetBranchesNames(
                List<BranchInfo> branches, ParentIdTranslator parentIdTranslator)
            {
                List<BranchName> result = new List<BranchName>(branches.Count);

                foreach (BranchInfo brInfo in branches)
                {
                    BranchName brName = new BranchName();
                    brName.Name = brInfo.Name;
                    brName.ParentBranchId = parentIdTranslator.GetTranslatedId(brInfo.ParentBranch);
                    result.Add(brName);
                }

                return result;
            }

            /// <summary>
            /// Tries suffixes from 0 upward, one database lookup per attempt, until a name is free
            /// under that parent: e.g. if main-0 exists but main-1 does not, main becomes main-1.
            /// The unsuffixed name is never retried because the first candidate already carries -0.
            /// </summary>
            static string GetNewName(
                uint orgId,
                RepId repId,
                long parentBrId,
                string brName,
                ReplicatedDataInfo replicatedData)
            {
                string result = brName;
                int appendix = 0;
                do
                {
                    result = string.Format(
                        "{0}-{1}", brName, appendix++);
                }
                while (ExistsBranchName(orgId, repId, parentBrId, result));

                mLog.InfoFormat(
                    "A branch named {0} (parent:{1}) already exist, " +
                    "the branch will be renamed to {2}",
                    brName, parentBrId, result);

                // Messages may start out null; it is created on the first rename so later renames
                // append to the same list.
                if (replicatedData.Messages == null)
                    replicatedData.Messages = new List<PlasticMessage>();

                // The message key carries the old and new names as its arguments.
                replicatedData.Messages.Add(new PlasticMessage(
                    "REPLICATION_MSG_BRANCH_RENAMED", new string[] { brName, result }));

                return result;
            }

            /// <summary>
            /// A name counts as taken when any branch with that name exists under that parent in
            /// the destination repository.
            /// </summary>
            static bool ExistsBranchName(
                uint orgId,
                RepId repId,
                long parentBrId,
                string brName)
            {
                BranchInfo brInfo = DataQueryFactory.Get().GetBranchByNameAndParent(
                    orgId, repId, brName, parentBrId);
                return brInfo != null;
            }
        }

        #endregion

        #region ParentIdTranslator


        /// <summary>
        /// Maps each source parent branch id of the queued branches to its destination id and
        /// caches it in mParentIdTranslations; one instance is built per write and shared by name
        /// checking and writing.
        /// </summary>
        class ParentIdTranslator
        {
            internal void ResolveTranslations(List<BranchInfo> branches, ObjectTranslator objTranslator)
            {
                foreach (BranchInfo brInfo in branches)
                {
                    ResolveTranslation(brInfo, objTranslator, branches, mParentIdTranslations);
                }
            }

            /// <summary>
            /// Resolves one branch's parent id in this order: already cached; -1 (no parent) maps
            /// to -1; a parent unknown to objTranslator, or a reference that does not exist in the
            /// destination, throws; a parent with a destination id above -1 uses it; otherwise the
            /// parent must itself be among the branches being written, and its id comes from
            /// objTranslator.GetDstObjectId. Several branches sharing a parent resolve it once.
            /// </summary>
            static void ResolveTranslation(
                BranchInfo brInfo,
                ObjectTranslator objTranslator,
                IList<BranchInfo> branchesToWrite,
                Dictionary<long, long> parentIdTranslations)
                {
                    if (parentIdTranslations.ContainsKey(brInfo.ParentBranchId))
                        return;

                    if (brInfo.ParentBranchId == -1)
                    {
                        parentIdTranslations.Add(brInfo.ParentBranchId, -1);
                        return;
                    }

                    ReplicatedObjectInfoPusher replicatedObjectInfoPusher = objTranslator.GetSrcObj(brInfo.ParentBranchId);
                    if (PusherObjectOperator.IsNull(ref replicatedObjectInfoPusher))
                        throw BuildMissingBranchParentError(
                            brInfo, objTranslator.GetSrcObj(brInfo.Id));

                    if (replicatedObjectInfoPusher.bIsReference && !replicatedObjectInfoPusher.bExists)
                        throw BuildNotExistingParentBranchError(
                            brInfo, objTranslator.GetSrcObj(brInfo.Id));

                    long parentId = replicatedObjectInfoPusher.ObjectId;

                    // An ObjectId of -1 or less means the parent has no destination object yet.
                    if (parentId > -1L)
                    {
                        parentIdTranslations.Add(brInfo.ParentBranchId, parentId);
                        return;
                    }

                    // A parent without a destination object can only be linked if it is created in
                    // this same write; otherwise there is nothing to attach the branch to.
                    if (!ContainsBranch(brInfo.ParentBranch, branchesToWrite))
                        throw BuildNotReplicatedParentBranchError(
                            brInfo, objTranslator.GetSrcObj(brInfo.Id), replicatedObjectInfoPusher);

                    parentId = objTranslator.GetDstObjectId(brInfo.ParentBranch, replicatedObjectInfoPusher);

                    parentIdTranslations.Add(brInfo.ParentBranchId, parentId);
                }

            /// <summary>
            /// Throws KeyNotFoundException for an id that ResolveTranslations has not processed.
            /// </summary>
            internal long GetTranslatedId(long parentId)
            {
                return mParentIdTranslations[parentId];
            }

            /// <summary>
            /// The error builders log and return the exception rather than throwing it; the caller
            /// throws it.
            /// </summary>
            static CmException BuildNotReplicatedParentBranchError(
                BranchInfo brInfo,
                ReplicatedObjectInfoPusher replBr,
                ReplicatedObjectInfoPusher parentReplBr)
            {
                mLog.ErrorFormat("Parent Branch {0} (guid:{4}) is not replicated!!!." +
                    "The branch {1} (id:{2} guid:{3}) cannot be linked.",
                                brInfo.ParentBranch,
                                brInfo.Name, brInfo.Id, replBr.GUID, parentReplBr.GUID);

                return new CmException("REPLICATION_BR_PARENT_CANTBELINKED",
                    new object[] {
                       brInfo.ParentBranch,
                       brInfo.Name, brInfo.Id, replBr.GUID
                    });
            }

            /// <summary>
            /// Shares its message key with BuildNotReplicatedParentBranchError, so a parent absent
            /// from the translator and a parent not replicated produce the same user message.
            /// </summary>
            static CmException BuildMissingBranchParentError(BranchInfo brInfo, ReplicatedObjectInfoPusher replBr)
            {
                mLog.ErrorFormat("Parent Branch {0} doesn't exist!!!." +
                    "The branch {1} (id:{2} guid:{3}) cannot be linked.",
                    brInfo.ParentBranch, brInfo.Name, brInfo.Id, replBr.GUID);

                return new CmException("REPLICATION_BR_PARENT_CANTBELINKED",
                    new object[] {
                       brInfo.ParentBranch,
                       brInfo.Name, brInfo.Id, replBr.GUID
                    });
            }

            static CmException BuildNotExistingParentBranchError(
                BranchInfo brInfo,
                ReplicatedObjectInfoPusher replBr)
            {
                mLog.ErrorFormat(
                    "The parent of branch to clone {0} ({1}) doesn't exist. Aborting",
                    brInfo.Name, replBr.GUID.ToString());

                return new CmException("REPLICATION_PARENTBRANCHDOESNTEXIST",
                    new object[] { brInfo.Name, replBr.GUID.ToString() });
            }

            static bool ContainsBranch(long srcBrId, IList<BranchInfo> branchesToWrite)
            {
                foreach (BranchInfo branchInfo in branchesToWrite)
                    if (branchInfo.Id == srcBrId)
                        return true;

                return false;
            }

            /// <summary>
            /// Source parent branch id to destination parent branch id; -1 maps to -1.
            /// </summary>
            readonly Dictionary<long, long> mParentIdTranslations = new Dictionary<long, long>();
        }
        #endregion

        /// <summary>
        /// Splits the package branches: a branch without a destination object is queued in
        /// branchesToWrite for cloning, and a branch that exists is handed to headsPusher for
        /// reconciliation. A branch missing from objTranslator throws. For existing branches listed
        /// in completedCsetBranches, write permission on the destination branch is checked before
        /// reconciling.
        /// </summary>
        static void ProcessBranches(
            uint orgId,
            RepId repId,
            IList packageBranches,
            ObjectTranslator objTranslator,
            HeadsPusher headsPusher,
            IList<BranchInfo> branchesToWrite,
            System.Collections.Generic.HashSet<long> completedCsetBranches,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            foreach (BranchInfo brInfo in packageBranches)
            {
                ReplicatedObjectInfoPusher replBr = objTranslator.GetSrcObj(brInfo.Id);

                if (PusherObjectOperator.IsNull(ref replBr))
                    throw BuildMissingBranchError(brInfo);

                if (!replBr.bExists)
                {
                    mLog.InfoFormat("Branch {0} ({1}) doesn't exist, cloning",
                        brInfo.Name, replBr.GUID.ToString());

                    branchesToWrite.Add(brInfo);
                    continue;
                }

                if (completedCsetBranches.Contains(brInfo.Id))
                {
                    ReplicationPermissionChecker.CheckReplicateWritePermission(
                        orgId, repId, replBr.ObjectId,
                        trId, user, clientMachine);
                }

                mLog.InfoFormat("Branch {0} ({1}) already exists, reconciling",
                    brInfo.Name, replBr.GUID.ToString());

                headsPusher.AddExistingBranch(brInfo);
            }
        }

        /// <summary>
        /// Replaces each queued branch's source changeset id with its destination id, trying in
        /// turn the source-object cache, the GUID cache, and finally one batch query for the rest.
        /// A changeset missing from the source objects, or not existing in the destination, sets
        /// Changeset to -1 with a warning instead of failing.
        /// </summary>
        static void TranslateBranchesChangesets(
            uint orgId,
            RepId repId,
            List<BranchInfo> branches,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator)
        {
            List<long> dstCsetsObjIds = new List<long>();
            List<BranchInfo> branchesPendingTranslation = new List<BranchInfo>();

            foreach (BranchInfo brInfo in branches)
            {
                long idFromCache = csetTranslator.GetDestinationChangesetIdFromSourceObjectId(
                    brInfo.Changeset );

                // A result other than -1 is taken as the destination id.
                if (idFromCache != -1)
                {
                    brInfo.Changeset = idFromCache;
                    continue;
                }

                ReplicatedObjectInfoPusher replCset = objTranslator.GetSrcObj(brInfo.Changeset);

                if (PusherObjectOperator.IsNull(ref replCset) || !replCset.bExists)
                {
                    mLog.WarnFormat("The branch {0} ({1}) is pointing to a not existing changeset {2}",
                            brInfo.Name, brInfo.GUID, replCset.GUID);
                    brInfo.Changeset = -1;
                    continue;
                }

                if (csetTranslator.IsDestinationChangesetIdCached(replCset.GUID))
                {
                    brInfo.Changeset =
                        csetTranslator.GetDestinationChangesetIdFromGuid(replCset.GUID);
                    continue;
                }

                // Changeset is left as the source id for pending branches; the second loop below
                // relies on that to look the source object up again.
                dstCsetsObjIds.Add(replCset.ObjectId);
                branchesPendingTranslation.Add(brInfo);
            }

            if (branchesPendingTranslation.Count == 0)
                return;

            // Fills the GUID cache for all pending changesets in one query rather than one per
            // branch.
            LoadPendingDstChangesets(
                orgId, repId, dstCsetsObjIds, csetTranslator);

            foreach (BranchInfo brInfo in branchesPendingTranslation)
            {
                ReplicatedObjectInfoPusher replCset = objTranslator.GetSrcObj(brInfo.Changeset);

                // A changeset the query did not return falls back to -1, like the missing case
                // above.
                if (!csetTranslator.IsDestinationChangesetIdCached(replCset.GUID))
                {
                    mLog.WarnFormat("The branch {0} ({1}) is pointing to a not existing changeset {2}",
                        brInfo.Name, brInfo.GUID, replCset.GUID);

                    brInfo.Changeset = -1;
                    continue;
                }

                brInfo.Changeset =
                    csetTranslator.GetDestinationChangesetIdFromGuid(replCset.GUID);
            }
        }

        /// <summary>
        /// Caches the destination changeset id by GUID for each row the query returns; object ids
        /// with no row add nothing.
        /// </summary>
        static void LoadPendingDstChangesets(
            uint orgId,
            RepId repId,
            List<long> dstCsetsObjIds,
            ChangesetTranslator csetTranslator)
        {
            List<ChangesetInfo> dstChangesets = DataQueryFactory.Get().GetChangesets(
                orgId, repId, dstCsetsObjIds);

            foreach (ChangesetInfo dstCSetInfo in dstChangesets)
            {
                csetTranslator.CacheDstCsetId(dstCSetInfo.GUID, dstCSetInfo.ChangesetId);
            }
        }

        /// <summary>
        /// Builds a fresh destination BranchInfo per queued branch, with the translated parent, the
        /// already translated changeset and repository object fields filled from the replicated
        /// source object. It then saves all of them in a single SaveBranches call under the
        /// replication log id and transaction id. The returned list holds these new objects, while
        /// replicatedData.CreatedBranches receives the source package objects.
        /// </summary>
        static List<BranchInfo> WriteBranches(
            uint orgId,
            RepId repId,
            IList<BranchInfo> branchesToWrite,
            Guid trId,
            ObjectTranslator objTranslator,
            RepObjectReplicated repObjBuilder,
            ReplicatedDataInfo replicatedData,
            ParentIdTranslator parentIdTranslator,
            ReplicationProgress progress)
        {
            List<BranchInfo> result = new List<BranchInfo>();

            foreach (BranchInfo branchInfo in branchesToWrite)
            {
                ReplicatedObjectInfoPusher replBranchInfo = objTranslator.GetSrcObj(branchInfo.Id);

                BranchInfo brInfo = new BranchInfo();

                brInfo.Name = branchInfo.Name;
                brInfo.ParentBranch = parentIdTranslator.GetTranslatedId(branchInfo.ParentBranchId);
                brInfo.Name = branchInfo.Name;
                brInfo.Changeset = branchInfo.Changeset;

                repObjBuilder.FillRepObject(brInfo, replBranchInfo,
                                            branchInfo.Id,
                                            string.Empty,
                                            branchInfo.Comment,
                                            branchInfo.UtcTimeStamp);

                repObjBuilder.FillBranchAclId(brInfo, replBranchInfo);

                result.Add(brInfo);
                // CreatedBranches may start null and is created on first use.
                if (replicatedData.CreatedBranches == null)
                    replicatedData.CreatedBranches = new List<BranchInfo>();

                replicatedData.CreatedBranches.Add(branchInfo);
            }

            DataStoreFactory.GetBlockStore().SaveBranches(
                orgId, repId, result, repObjBuilder.ReplicationLogId, trId, progress);

            return result;
        }

        /// <summary>
        /// Logs and returns, without throwing, the error for a package branch that objTranslator
        /// does not know.
        /// </summary>
        static CmException BuildMissingBranchError(BranchInfo brInfo)
        {
            mLog.ErrorFormat("Branch {0} (id:{1}) doesn't exist!!!", brInfo.Name, brInfo.Id);

            return new CmException(
                "REPLICATION_BR_CANTBELINKED",
                new object[] { brInfo.Name, brInfo.Id });
        }

        /// <summary>
        /// Shared replication logger, also used by the nested classes.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
