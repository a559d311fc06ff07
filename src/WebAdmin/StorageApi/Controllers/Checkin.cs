/*
 * Commits a list of file changes to a branch as a new changeset and returns that changeset's guid.
 * RunCheckin puts a leading "/" on every path and runs the work under the organization's
 * authenticated call. DoCheckinWithRetriesForMergeNeeded repeats DoCheckin whenever
 * CmMergeNeededException is thrown. DoCheckin resolves the base changeset, loads its tree and
 * marks the requested changes on a changed tree. It then fills checkin data from already uploaded
 * content, validates with TryCheckIn and commits through PerformCheckin in a separate explicit
 * transaction. A base guid of all F bytes selects the branch head as the base, and it is the only
 * case in which the merge-needed check stays on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.Extensions.Logging;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Merge;
using Codice.CM.Data;
using Codice.CM.Server.Checkin;
using Codice.Utils;

using PlasticPipe.Server;

using WebAdmin.Controllers;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkspaceApi.Controllers;
using WebAdmin.StorageApi.Controllers.Models;
using WebAdmin.StorageApi.Controllers.Models.Requests;

namespace WebAdmin.StorageApi.Controllers
{
    /// <summary>
    /// GetBaseChangesetId, GetBaseChangesetGuid and PerformCheckin are internal and are also called
    /// by CheckinExternalItemEntries.
    /// </summary>
    public static class Checkin
    {
        public static Guid RunCheckin(
            string organization,
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            Guid baseCsetGuid,
            List<CheckinRequest.File> files,
            Guid resultCsetGuid,
            string comment,
            bool bIgnoreCase,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // The write-abort check runs before any work, and again before each retry.
            AbortWriteOperationIfNeeded.Check(organization, repInfo, methodCall);

            // Paths are rewritten in place on the caller's list, so later tree lookups and
            // FillCheckinData see "/a/b.txt" rather than "a/b.txt".
            if(files != null)
            { 
                foreach(var f in files)
                {
                    f.Path = NormalizePath(f.Path);
                }
            }

            return AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                delegate
                    {
                        return DoCheckinWithRetriesForMergeNeeded(
                            organization,
                            repInfo,
                            brInfo,
                            baseCsetGuid,
                            files,
                            resultCsetGuid,
                            comment,
                            bIgnoreCase,
                            user,
                            methodCall);
                    },
                false);
        }

        /// <summary>
        /// Allows MAX_CHECKIN_RETRIES extra attempts after CmMergeNeededException. With the value
        /// 2, attempts 1 and 2 fail and retry; when attempt 3 fails the counter reaches 3 and the
        /// exception is rethrown. Any other exception passes straight through.
        /// </summary>
        static Guid DoCheckinWithRetriesForMergeNeeded(
            string organization,
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            Guid baseCsetGuid,
            List<CheckinRequest.File> files,
            Guid resultCsetGuid,
            string comment,
            bool bIgnoreCase,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            int attemptNumber = 0;
            while (true)
            {
                try
                {
                    // The requesting user is passed both as author and as user.
                    return DoCheckin(
                        orgId,
                        repInfo,
                        brInfo,
                        baseCsetGuid,
                        files,
                        resultCsetGuid,
                        comment,
                        bIgnoreCase,
                        user,
                        trId,
                        user,
                        clientMachine);
                }
                catch (Codice.CM.Common.CmMergeNeededException)
                {
                    if(++attemptNumber > MAX_CHECKIN_RETRIES)
                    {
                        throw;
                    }
                    mLog.Info($"Going to retry checkin ({attemptNumber}/{MAX_CHECKIN_RETRIES})");
                    // The write-abort check runs again, and the branch info is reloaded so that a
                    // branch-head base resolves to the branch's current head instead of the stale
                    // one.
                    AbortWriteOperationIfNeeded.Check(organization, repInfo, methodCall);
                    brInfo = GetSecuredBranchHandler().GetBranchInfo(orgId, repInfo.Id, brInfo.Id, trId, user, clientMachine);
                    continue;
                }
            }
        }

        /// <summary>
        /// The order of steps matters. The changed tree must exist before FillCheckinData,
        /// TryCheckIn runs before PerformCheckin writes anything, and upload records are cleared
        /// only after the changeset exists.
        /// </summary>
        static Guid DoCheckin(
            uint orgId,
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            Guid baseCsetGuid,
            List<CheckinRequest.File> files,
            Guid resultCsetGuid,
            string comment,
            bool bIgnoreCase,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            RepId repId = repInfo.Id;

            long baseChangesetId = GetBaseChangesetId(
                orgId,
                repId,
                brInfo,
                baseCsetGuid,
                trId,
                user,
                clientMachine);

            // The base changeset's tree is the starting point that the requested changes are
            // applied to.
            TreeNode workingTree = GetWorkingTree.FromChangesetId(
                orgId,
                repId,
                baseChangesetId,
                user);

            ChangedNode changedTree = GenerateChangedTree(
                workingTree, files, bIgnoreCase);

            // When there are no files or no change survives, nothing is committed and the base
            // changeset's guid is returned instead of a new one.
            if (changedTree == null)
            {
                return GetBaseChangesetGuid(
                    orgId,
                    repId,
                    baseChangesetId,
                    baseCsetGuid,
                    trId,
                    user,
                    clientMachine);
            }

            // Only Change entries carry content. dataIds and the path list come from the same
            // filtered list in the same order, so index i in one matches index i in the other.
            // files cannot be null here, because a non-null changed tree needs at least one file.
            List<CheckinRequest.File> filesToChange = files.Where(f => f.ChangeType == CheckinRequest.ChangeType.Change).ToList();
            StringComparison nameComparison = bIgnoreCase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;

            List<Guid> dataIds = filesToChange.Select(f => f.DataId).ToList();

            FillCheckinData.Fill(
                orgId, repId,
                dataIds,
                filesToChange.Select(f => f.Path).ToList(),
                BuildHashAlgorithmFilter.Build(
                    orgId,
                    repId,
                    user),
                nameComparison,
                changedTree,
                user);

            // An explicit base guid skips the merge-needed check in both TryCheckIn and CheckIn.
            // Only the branch-head sentinel keeps the check on.
            bool bSkipMergeNeeded = !UseBranchHeadAsBase(baseCsetGuid);

            GetSecuredItemHandler().TryCheckIn(
                orgId,
                repId,
                brInfo.Id,
                changedTree,
                BuildTryCheckinSource(baseChangesetId, comment),
                bSkipMergeNeeded ? TryCheckinOptions.SkipCheckMergeNeeded : TryCheckinOptions.None,
                Constants.IMPLICIT_TRANSACTION,
                user,
                clientMachine);

            CheckInResult checkinResult = PerformCheckin(
                orgId,
                repId,
                brInfo.Id,
                baseChangesetId,
                resultCsetGuid,
                comment,
                changedTree,
                bSkipMergeNeeded,
                author,
                user,
                clientMachine);

            // In case some file to upload hasn't been uploaded at this point.
            UploadFile.EnsureFileToUploadExistsAfterCheckin(
                orgId,
                repId,
                dataIds,
                checkinResult.CreatedChangesetId,
                Constants.IMPLICIT_TRANSACTION,
                user,
                clientMachine);

            // Upload records for these data ids are dropped only after the changeset has been
            // created and its uploads ensured.
            DataStoreFactory.Get().DeleteFilesToUploadInfo(
                orgId,
                repId,
                dataIds);

            // No guid was requested for the new changeset, so the guid the server assigned is read
            // back by changeset number.
            if (resultCsetGuid == Guid.Empty)
            {
                ChangesetInfo csData = DataQueryFactory.Get().FindChangesetByNumber(
                    orgId,
                    repId,
                    checkinResult.CreatedChangesetId,
                    Constants.IMPLICIT_TRANSACTION);

                resultCsetGuid = csData.GUID;
            }

            return resultCsetGuid;
        }

        /// <summary>
        /// Returns null when files is null or empty, or when no changed node remains after cutting.
        /// DoCheckin then skips the commit.
        /// </summary>
        static ChangedNode GenerateChangedTree(TreeNode workingTree, List<CheckinRequest.File> files, bool bIgnoreCase)
        {
            if (files == null || files.Count == 0)
            {
                return null;
            }

            var changedTree = ChangedTreeOperations.BuildChangedNode(workingTree);

            foreach (CheckinRequest.File file in files)
            {
                // A delete of a path that is absent from the base tree is logged and ignored
                // rather than failing the whole checkin.
                if(file.ChangeType == CheckinRequest.ChangeType.Delete)
                {
                    TreeNode workingTreeNode = TreeWalker.GetNodeForPath(file.Path, changedTree);
                    if(workingTreeNode == null)
                    {
                        mLog.Warn($"Deletion of '{file.Path}' was skipped. Item was not found.");
                        continue;
                    }
                }

                // Gets or creates the node for the path. Change entries always reach this call;
                // Delete entries reach it only for paths already found in the tree.
                ChangedNode chgNode = BuildChangedNode.FromPathAndCreateFileIfMissing(file.Path, changedTree, bIgnoreCase);

                if (file.ChangeType == CheckinRequest.ChangeType.Change)
                {
                    chgNode.CheckedOut = true;
                    continue;
                }

                if (file.ChangeType == CheckinRequest.ChangeType.Delete)
                {
                    chgNode.Status = TreeNodeStatus.Deleted;
                    continue;
                }
            }

            // After cutting, a root without children means none of the requested changes survived.
            ChangedTreeOperations.CutNodesFromTree(changedTree);

            if(!changedTree.HasChildren)
            {
                return null;
            }

            return changedTree;
        }

        /// <summary>
        /// Commits in a fresh explicit transaction with its own guid, separate from the implicit
        /// transaction the callers use. Any exception rolls that transaction back and is rethrown.
        /// resultCsetGuid is passed through even when empty, and the callers then read the assigned
        /// guid back by number.
        /// </summary>
        internal static CheckInResult PerformCheckin(
            uint orgId,
            RepId repId,
            long brId,
            long csetId,
            Guid resultCsetGuid,
            string comment,
            ChangedNode chgTree,
            bool bSkipMergeNeeded,
            SEID author,
            SEID user,
            string clientMachine)
        {
            var source = new CheckinSource();

            source.parentCset = csetId;
            source.comment = comment;
            source.newCsetGuid = resultCsetGuid;

            Guid trId = Guid.NewGuid();
            TransactionManager transactionManager = TransactionManager.Get();
            try
            {
                transactionManager.Explicit.CreateInternalWithTrId(trId);
                
                CheckInResult checkInResult = GetSecuredItemHandler().CheckIn(
                    orgId,
                    repId,
                    brId,
                    chgTree,
                    source,
                    bSkipMergeNeeded ? CheckinOptions.SkipCheckMergeNeeded : CheckinOptions.None,
                    author,
                    trId,
                    user,
                    clientMachine);

                transactionManager.Explicit.Commit(trId);

                return checkInResult;
            }
            catch
            {
                transactionManager.Explicit.Rollback(trId);

                throw;
            }
        }

        /// <summary>
        /// Maps the base guid to a changeset number. An empty guid gives 0, and the all-F sentinel
        /// gives the branch's current head. Any other guid must exist, or CHANGESET_DOESNTEXIST is
        /// thrown, and it must be the branch head or a changeset on this branch, or a generic
        /// exception is thrown.
        /// </summary>
        internal static long GetBaseChangesetId(
            uint orgId,
            RepId repId,
            BranchInfo brInfo,
            Guid baseCsetGuid,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (baseCsetGuid == Guid.Empty)
            {
                return 0;
            }

            if (UseBranchHeadAsBase(baseCsetGuid))
            {
                return brInfo.Changeset;
            }

            ChangesetInfo ci = GetSecuredItemHandler().GetChangesetInfo(orgId, repId, baseCsetGuid, trId, user, clientMachine);
            if (ci == null)
            {
                throw new Codice.CM.Common.CmException("CHANGESET_DOESNTEXIST", baseCsetGuid);
            }

            // This is checked before the branch test, so a changeset equal to the branch head is
            // accepted without comparing branch ids.
            if (ci.ChangesetId == brInfo.Changeset)
            {
                return ci.ChangesetId;
            }

            if (ci.BranchId != brInfo.Id)
            {
                throw new Exception("The base changeset doesn't belong to the specified branch");
            }

            return ci.ChangesetId;
        }

        /// <summary>
        /// Used when nothing is committed. Changeset 0 maps to InternalGuids.ChangesetZero, and an
        /// explicit base guid is returned unchanged. For an empty guid or the sentinel, the guid is
        /// looked up from the changeset number.
        /// </summary>
        internal static Guid GetBaseChangesetGuid(
            uint orgId,
            RepId repId,
            long csetId,
            Guid baseCsetGuid,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (csetId == 0)
            {
                return InternalGuids.ChangesetZero;
            }

            if (baseCsetGuid != Guid.Empty && !UseBranchHeadAsBase(baseCsetGuid))
            {
                return baseCsetGuid;
            }
            
            ChangesetInfo ci = GetSecuredItemHandler().GetChangesetInfo(orgId, repId, csetId, trId, user, clientMachine);
            if (ci == null) 
            {
                throw new Codice.CM.Common.CmException("CHANGESET_DOESNTEXIST", csetId);
            }
            return ci.GUID;
        }

        /// <summary>
        /// Carries the base changeset and the comment for the TryCheckIn validation pass.
        /// </summary>
        static TryCheckinSource BuildTryCheckinSource(long csetId, string comment)
        {
            var checkinSource = new TryCheckinSource();

            checkinSource.loadedChangesetId = csetId;
            checkinSource.comment = comment;

            return checkinSource;
        }

        /// <summary>
        /// True only for the all-F guid, which asks for the branch head as the base.
        /// </summary>
        static bool UseBranchHeadAsBase(Guid csetGuid)
        {
            return csetGuid == GuidOmni;
        }

        /// <summary>
        /// Adds a leading slash when it is missing, for example "docs/a.md" becomes "/docs/a.md".
        /// Paths that already start with "/" are kept as they are.
        /// </summary>
        static string NormalizePath(string path)
        {
            if(path.StartsWith("/"))
            {
                return path;
            }

            return $"/{path}";
        }

        static IServerItemHandler GetSecuredItemHandler()
        {
            return ServiceGarage.Get().FindService<IServerItemHandler>("ItemHandler");
        }

        static IServerBranchHandler GetSecuredBranchHandler()
        {
            return ServiceGarage.Get().FindService<IServerBranchHandler>("BranchHandler");
        }

        /// <summary>
        /// Counts retries after the first attempt, so there are at most three checkin attempts in
        /// total.
        /// </summary>
        const int MAX_CHECKIN_RETRIES = 2;

        static Guid GuidOmni = Guid.Parse("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF");

        static readonly ILog mLog = LogManager.GetLogger("StorageApi");
    }
}
