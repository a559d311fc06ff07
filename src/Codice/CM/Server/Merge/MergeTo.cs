/*
 * Runs a server-side merge-to from a calculated merge. When conflicts are solved on the server it
 * solves the file conflicts, optionally helped by a semantic multi-file merge and by an AES
 * service used both to decrypt and to encrypt. It then recursively merges each writable xlink in
 * its own repository and checks those xlink changesets in, children before parents. Last it checks
 * the main result in on the destination branch. SolvedWritableXlinkConflict nodes form the tree
 * that ExplodeWritableXlinks builds and CommitWritableXlinks walks. If the final check-in fails,
 * the xlink changesets already created are deleted. After check-in the result is flagged as
 * merge-needed when the destination branch has another head.
 */
using Codice.LogWrapper;
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Merge;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Encryption;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.SemanticMerge.MultiFile;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Merge.MultiFile;
using Codice.CM.Server.MergeRules;
using Codice.Utils;

using Codice.Client.Commands;
using Codice.Client.BaseCommands;
using Codice.Client.Commands.WkTree;
using Codice.CM.Server;
using Codice.Server;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// One node of the xlink result tree: the conflict, the nested merge source and result, and the
    /// xlink's full path. Children holds the xlinks found inside this xlink's own merge.
    /// </summary>
    internal class SolvedWritableXlinkConflict
    {
        /// <summary>
        /// Passed on as parentCmPath when the children of this xlink are resolved, so nested paths
        /// build on it.
        /// </summary>
        internal readonly string FullCmPath;
        internal readonly WritableXlinkConflict Conflict;
        internal readonly MergeSource Source;
        internal readonly CalculateMergeResult Result;
        /// <summary>
        /// Set only after this node's changeset is checked in. The list holding these nodes goes to
        /// RemoveNonCommittedFiles when xlink solving fails.
        /// </summary>
        internal bool IsCommitted;
        internal readonly List<SolvedWritableXlinkConflict> Children =
            new List<SolvedWritableXlinkConflict>();

        internal SolvedWritableXlinkConflict(
            WritableXlinkConflict conflict,
            MergeSource source,
            CalculateMergeResult result,
            string fullCmPath)
        {
            Conflict = conflict;
            Source = source;
            Result = result;
            FullCmPath = fullCmPath;
        }
    }

    internal static class MergeTo
    {
        /// <summary>
        /// The steps run in a fixed order: solvability check, optional server solving, main
        /// check-in, merge-request comments, then the merge-needed check. Any step can throw
        /// CmException, and nothing is written before the solvability check passes.
        /// </summary>
        internal static MergeToResult Merge(
            uint orgId,
            MergeSource source,
            long dstBranchId,
            CalculateMergeResult mergeResult,
            bool bMergeRulesBypassed,
            string comment,
            Guid triggersGuid,
            EncryptionSettings encryptionSettings,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            MergeToResult mergeToResultToReturn = new MergeToResult();
            mergeToResultToReturn.MergeResult = mergeResult.Result;

            // Without a conflicts object there is nothing to merge. The result returns with no
            // check-in, and CreatedChangesetId is left at its default.
            if (mergeToResultToReturn.MergeResult.ResultConflicts == null)
                return mergeToResultToReturn;

            bool bSolveConflictServer = MergeOptionsChecker.IsOptionSet(
                source.mergeOptions, MergeOptions.SolveConflictsInServer);
            // The service is created only when IsEncryptionNeeded holds. The same instance is
            // later passed as both decryptor and encryptor.
            AesEncryptionService mergeResultEncryptor = IsEncryptionNeeded(encryptionSettings) ?
                new AesEncryptionService(encryptionSettings.Password, encryptionSettings.EncryptionType) :
                null;
            // Computed before the solvability check, so the multi-file data is ready if solving
            // goes ahead. A null result simply means no multi-file help.
            MultiFileMergeTreeResult multiFileMergeResult = CalculateMergeMultiFile(
                orgId, source, mergeResult, bSolveConflictServer, mergeResultEncryptor, user);

            // Throws MERGE_TO_FOUND_CONFLICTS before anything is written when the conflicts can't
            // be solved, given the previously solved ones and whether server solving is on.
            if (MergeToUnsolvedConflictsChecker.HasConflictsThatCannotBeSolved(
                mergeResult.Result.ResultConflicts,
                source.PreviousSolvedConflicts,
                bSolveConflictServer))
            {
                throw BuildConflictsException(orgId, source);
            }

            // Open merge requests are gathered only when rules were bypassed and merge requests
            // are enabled for the organization. A null value skips the timeline comments after
            // check-in.
            List<long> openMergeRequests =
                bMergeRulesBypassed && MergeRequestEnabledForOrganization.Get().IsEnabled(orgId) ?
                    ProcessMergeRulesBypassTimelineComments.GetOpenMergeRequests(orgId, source, dstBranchId) :
                    null;

            // Created before the try so the catch can roll back whatever xlink changesets were
            // added before a failure.
            mergeToResultToReturn.CreatedChangetIdsForXlinks = new List<MergeToResult.XlinkChangeset>();

            try
            {
                if (bSolveConflictServer)
                {
                    SolveConflicts(
                        orgId,
                        source,
                        dstBranchId,
                        multiFileMergeResult,
                        mergeResult,
                        comment,
                        triggersGuid,
                        trId,
                        user,
                        clientMachine,
                        mergeToResultToReturn.CreatedChangetIdsForXlinks,
                        mergeResultEncryptor,
                        mergeResultEncryptor);
                }

                // Checked in after all xlinks, because the xlink changesets are created and their
                // result xlinks updated inside SolveConflicts.
                mergeToResultToReturn.CreatedChangesetId =
                    MergeToCheckinOperation.CheckInMergeTo(
                        orgId,
                        source,
                        mergeResult.Result,
                        mergeResult.AncestorTree,
                        mergeResult.DstTree,
                        comment,
                        triggersGuid,
                        trId,
                        user,
                        clientMachine);
            }
            catch (Exception ex)
            {
                mOperationsLog.ErrorFormat(
                    "Error checking in the merge-to. Error:{0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);

                // The xlink changesets are deleted one by one, and then the original exception is
                // rethrown unchanged.
                DeletedCreatedXlinkChangesets(
                    orgId,
                    mergeToResultToReturn.CreatedChangetIdsForXlinks,
                    trId,
                    user,
                    clientMachine);

                throw;
            }

            // Only runs after the main check-in has succeeded.
            if (openMergeRequests != null)
            {
                ProcessMergeRulesBypassTimelineComments.ForMergedRequests(
                    orgId,
                    source.repInfo.Id,
                    openMergeRequests,
                    trId,
                    user);
            }

            // Shelve results skip the merge-needed check and return right after check-in.
            if (MergeOptionsChecker.IsOptionSet(source.mergeOptions, MergeOptions.CreateShelve))
            {
                return mergeToResultToReturn;
            }

            // The current head of the destination branch is compared with the new changeset. If a
            // further merge is needed, the status becomes MergeToResultMergeNeeded and the two
            // heads are logged.
            long brHeadCsetId = Codice.CM.Data.DataQueryFactory.Get().GetLastChangesetOnBranch(orgId, source.repInfo.Id, source.dstBrId);
            if (!MergeNeededChecker.IsMergeNeeded(orgId, source.repInfo.Id, mergeToResultToReturn.CreatedChangesetId, brHeadCsetId, dstBranchId, new PendingMergeLink[0], MergeNeededChecker.DefaultConnectionsProvider))
            {
                return mergeToResultToReturn;
            }

            mergeToResultToReturn.MergeResult.ResultStatus = MergeResultStatus.MergeToResultMergeNeeded;

            LogOperation(orgId, source, mergeToResultToReturn, brHeadCsetId);

            return mergeToResultToReturn;
        }

        /// <summary>
        /// All three must hold. Null settings, an empty password, or EnumCompressionType.None each
        /// give false and leave the merge unencrypted.
        /// </summary>
        static bool IsEncryptionNeeded(EncryptionSettings encryptionSettings)
        {
            return encryptionSettings != null &&
                !string.IsNullOrEmpty(encryptionSettings.Password) &&
                encryptionSettings.EncryptionType != EnumCompressionType.None;
        }

        /// <summary>
        /// Returns null when multi-file merge is disabled in server config, when conflicts aren't
        /// solved on the server, or when conflicts were already solved before. It also returns null
        /// when the data is encrypted and can't be read; that case is logged at info level instead
        /// of failing the merge.
        /// </summary>
        static MultiFileMergeTreeResult CalculateMergeMultiFile(
            uint orgId,
            MergeSource source,
            CalculateMergeResult mergeResult,
            bool bSolveConflictsInServer,
            IDataDecryptor decryptor,
            SEID user)
        {
            if (!ServerConf.Get().EnableMultiFileMerge())
                return null;

            if (!bSolveConflictsInServer)
                return null;

            // Any earlier solutions turn multi-file merge off. For example, one previously solved
            // conflict is enough to return null here.
            if (source.PreviousSolvedConflicts != null &&
                source.PreviousSolvedConflicts.Count > 0)
            {
                return null;
            }

            try
            {
                return MergeMultiFile.Calculate(orgId, mergeResult, decryptor, user);
            }
            catch (CmException ex) when (ex.KeyMessage == "SERVER_ENCRYPTION_NEEDED" || ex.KeyMessage == "CANNOT_DECRYPT_DATA")
            {
                if (mOperationsLog.IsInfoEnabled())
                {
                    mOperationsLog.InfoFormat(
                        "Encrypted repository '{0}'. Semantic multi-file merge disabled for merge-to from cs:{1} to cs:{2} at '{3}'",
                        source.repInfo.Name,
                        source.srcCsetId,
                        source.dstCsetId,
                        ResolveBranchName.GetBranchName(orgId, source.repInfo.Id, source.dstBrId));
                }

                return null;
            }
        }

        /// <summary>
        /// Root file conflicts are solved first, outside the try. If that step fails,
        /// RemoveNonCommittedFiles is not called. Xlink expansion and the xlink commits run inside
        /// the try, so a failure there removes files not yet committed and is then rethrown.
        /// </summary>
        static void SolveConflicts(
            uint orgId,
            MergeSource source,
            long dstBranchId,
            MultiFileMergeTreeResult multiFileMergeResult,
            CalculateMergeResult mergeResult,
            string comment,
            Guid triggersGuid,
            Guid trId,
            SEID user,
            string clientMachine,
            List<MergeToResult.XlinkChangeset> createdXlinkChangesets,
            IDataDecryptor decryptor,
            IDataEncryptor encryptor)
        {
            IServerRepositoryHandler repositoryHandler =
                (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService(
                    "RepositoryHandler");
            IServerItemHandler itemHandler =
                (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                    "ItemHandler");

            MergeFileConflicts(
                orgId,
                source,
                multiFileMergeResult,
                mergeResult.Result.ResultConflicts,
                source,
                trId,
                user,
                clientMachine,
                decryptor,
                encryptor,
                itemHandler);

            List<SolvedWritableXlinkConflict> xlinksConflicts =
                new List<SolvedWritableXlinkConflict>();

            try
            {
                IServerBranchHandler branchHandler =
                    (IServerBranchHandler)ServiceGarage.Get().FindExternalService(
                        "BranchHandler");

                ExplodeWritableXlinks(
                    orgId,
                    source,
                    mergeResult.Result,
                    string.Empty,
                    xlinksConflicts,
                    source,
                    trId,
                    user,
                    clientMachine,
                    decryptor,
                    encryptor,
                    branchHandler,
                    repositoryHandler,
                    itemHandler);

                // The top-level xlinks are committed against the merge's destination branch,
                // looked up here by dstBranchId.
                CommitWritableXlinks(
                    orgId,
                    source.repInfo,
                    branchHandler.GetBranchInfo(
                        orgId,
                        source.repInfo.Id,
                        dstBranchId,
                        trId,
                        user,
                        clientMachine),
                    xlinksConflicts,
                    comment,
                    triggersGuid,
                    branchHandler,
                    itemHandler,
                    createdXlinkChangesets,
                    trId,
                    user,
                    clientMachine);
            }
            catch
            {
                RemoveNonCommittedFiles.Remove(
                    orgId,
                    source.repInfo.Id,
                    source.PreviousSolvedConflicts,
                    xlinksConflicts,
                    trId,
                    user,
                    clientMachine,
                    itemHandler);
                throw;
            }
        }

        /// <summary>
        /// For each writable xlink conflict, a nested merge is resolved in the xlinked repository.
        /// The node is added to xlinkConflicts, and the conflict is recorded as solved in
        /// mergeSource. Nested merges with conflicts get their file conflicts solved, and their own
        /// xlinks are then processed recursively into the node's Children. Every exception names
        /// rootSource, so errors refer to the top-level merge.
        /// </summary>
        static void ExplodeWritableXlinks(
            uint orgId,
            MergeSource mergeSource,
            MergeResult merges,
            string parentCmPath,
            List<SolvedWritableXlinkConflict> xlinkConflicts,
            MergeSource rootSource,
            Guid trId,
            SEID user,
            string clientMachine,
            IDataDecryptor decryptor,
            IDataEncryptor encryptor,
            IServerBranchHandler brHandler,
            IServerRepositoryHandler repositoryHandler,
            IServerItemHandler itemHandler)
        {
            if (merges.ResultConflicts.WritableXlinkConflicts == null ||
                merges.ResultConflicts.WritableXlinkConflicts.Count == 0)
            {
                return;
            }

            // Created on first use so the solved conflicts below can be added.
            if (mergeSource.PreviousSolvedConflicts == null)
            {
                mergeSource.PreviousSolvedConflicts =
                    new Codice.CM.Common.Serialization.MergeConflictArray();
            }

            foreach (WritableXlinkConflict conflict in merges.ResultConflicts.WritableXlinkConflicts)
            {
                SolvedWritableXlinkConflict resultConflict = WritableXlinkConflictResolver.ResolveConflict(
                    orgId,
                    mergeSource,
                    conflict,
                    parentCmPath,
                    trId,
                    user,
                    clientMachine,
                    brHandler,
                    itemHandler);

                // A nested merge with no conflicts needs no file solving or recursion, so it is
                // only recorded.
                if (resultConflict.Result.Result.ResultConflicts == null)
                {
                    xlinkConflicts.Add(resultConflict);
                    mergeSource.PreviousSolvedConflicts.Add(conflict);
                    continue;
                }

                // Nested merges are always solved on the server, so true is passed regardless of
                // the top-level option.
                MultiFileMergeTreeResult multiFileMergeResult = CalculateMergeMultiFile(
                    orgId,
                    resultConflict.Source,
                    resultConflict.Result,
                    true,
                    decryptor,
                    user);

                if (MergeToUnsolvedConflictsChecker.HasConflictsThatCannotBeSolved(
                    resultConflict.Result.Result.ResultConflicts,
                    resultConflict.Source.PreviousSolvedConflicts,
                    true))
                {
                    throw BuildConflictsException(orgId, rootSource);
                }

                MergeFileConflicts(
                    orgId,
                    resultConflict.Source,
                    multiFileMergeResult,
                    resultConflict.Result.Result.ResultConflicts,
                    rootSource,
                    trId,
                    user,
                    clientMachine,
                    decryptor,
                    encryptor,
                    itemHandler);

                xlinkConflicts.Add(resultConflict);
                mergeSource.PreviousSolvedConflicts.Add(conflict);

                // Recursion ends when a nested merge has no writable xlink conflicts or no
                // conflicts object.
                ExplodeWritableXlinks(
                    orgId,
                    resultConflict.Source,
                    resultConflict.Result.Result,
                    resultConflict.FullCmPath,
                    resultConflict.Children,
                    rootSource,
                    trId,
                    user,
                    clientMachine,
                    decryptor,
                    encryptor,
                    brHandler,
                    repositoryHandler,
                    itemHandler);
            }
        }

        /// <summary>
        /// Returns only when the solver reports success. A false result throws
        /// MERGE_TO_FOUND_CONFLICTS. Encryption errors throw MERGE_TO_FOUND_ENCRYPTED_CONFLICTS,
        /// wrapping the original exception. Both exceptions name rootSource.
        /// </summary>
        static void MergeFileConflicts(
            uint orgId,
            MergeSource source,
            MultiFileMergeTreeResult multiFileMergeResult,
            MergeTreeResult mergeTreeResult,
            MergeSource rootSource,
            Guid trId,
            SEID user,
            string clientMachine,
            IDataDecryptor decryptor,
            IDataEncryptor encryptor,
            IServerItemHandler itemHandler)
        {
            try
            {
                if (MergeToFiles.SolveFileConflictsAndPromoteShelveRevisions(
                    orgId,
                    source,
                    multiFileMergeResult,
                    mergeTreeResult,
                    trId,
                    user,
                    clientMachine,
                    decryptor,
                    encryptor,
                    itemHandler))
                {
                    return;
                }
            }
            catch (CmException ex) when (ex.KeyMessage == "SERVER_ENCRYPTION_NEEDED" || ex.KeyMessage == "CANNOT_DECRYPT_DATA")
            {
                throw BuildEncryptedConflictsException(orgId, rootSource, ex);
            }

            throw BuildConflictsException(orgId, rootSource);
        }

        /// <summary>
        /// For each node, the result xlink diff is built and stored on the conflict, and the
        /// xlink's destination branch is resolved. Children are committed next, and only then is
        /// this node's own merge checked in. This way the xlinked repository's check-in carries
        /// child xlinks already updated to their new changesets. Every created changeset is
        /// appended to xlinkChangesets, so a failed final check-in can delete it.
        /// </summary>
        static void CommitWritableXlinks(
            uint orgId,
            RepositoryInfo parentRepInfo,
            BranchInfo parentDstBranch,
            List<SolvedWritableXlinkConflict> conflicts,
            string comment,
            Guid triggersGuid,
            IServerBranchHandler brHandler,
            IServerItemHandler itemHandler,
            List<MergeToResult.XlinkChangeset> xlinkChangesets,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            foreach (SolvedWritableXlinkConflict resultConflict in conflicts)
            {
                DiffXlinkChanged resultDiff =
                    Codice.Client.BaseCommands.Merge.MergeTo.MergeToXlinkResultBuilder.BuildResultXlinkDiff(
                        parentRepInfo.GetRepSpec(),
                        resultConflict.Source.repInfo.GetRepSpec(),
                        resultConflict.FullCmPath,
                        parentDstBranch,
                        resultConflict.Conflict);

                // Must be set before UpdateResultXlinkDiffChangeset, which reads the diff back
                // from the conflict.
                resultConflict.Conflict.SetResult(resultDiff);

                // Resolving the branch can create it, and it stores the branch id in the source
                // for the check-in below.
                BranchInfo dstPathBranch =
                    SolveXlinkBranchInfo(
                        orgId,
                        resultConflict.Source,
                        resultDiff.Xlink,
                        parentDstBranch,
                        trId,
                        user,
                        clientMachine,
                        brHandler,
                        itemHandler);

                if (resultConflict.Children.Count > 0)
                {
                    CommitWritableXlinks(
                        orgId,
                        resultConflict.Source.repInfo,
                        dstPathBranch,
                        resultConflict.Children,
                        comment,
                        triggersGuid,
                        brHandler,
                        itemHandler,
                        xlinkChangesets,
                        trId,
                        user,
                        clientMachine);
                }

                // A node without a destination tree is not checked in. It adds no changeset, and
                // IsCommitted stays false.
                if (resultConflict.Result.DstTree != null)
                {
                    long createdCsetId = MergeToCheckinOperation.CheckInMergeTo(
                        orgId,
                        resultConflict.Source,
                        resultConflict.Result.Result,
                        resultConflict.Result.AncestorTree,
                        resultConflict.Result.DstTree,
                        comment,
                        triggersGuid,
                        trId,
                        user,
                        clientMachine);

                    xlinkChangesets.Add(
                        new MergeToResult.XlinkChangeset()
                        {
                            RepositoryName =
                                resultConflict.Source.repInfo.Name,
                            ChangesetId =
                                (int)createdCsetId
                        });

                    resultConflict.IsCommitted = true;

                    // Need to update the new resultXlink GUID!
                    UpdateResultXlinkDiffChangeset(
                        orgId,
                        resultConflict.Source.repInfo.Id,
                        WritableXlinkConflictResolver.GetResultDiff(
                            resultConflict.Conflict),
                        createdCsetId,
                        trId,
                        user,
                        clientMachine,
                        itemHandler);
                }
            }
        }

        /// <summary>
        /// Looks up the new changeset's GUID and points the result xlink at it. The xlink then
        /// references the changeset just created instead of the one it was built with.
        /// </summary>
        static void UpdateResultXlinkDiffChangeset(
            uint orgId,
            RepId repId,
            DiffXlinkChanged resultDiff,
            long resultCsetId,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerItemHandler itemHandler)
        {
            ChangesetInfo resultCset = itemHandler.GetChangesetInfo(
                orgId,
                repId,
                resultCsetId,
                trId,
                user,
                clientMachine);

            resultDiff.Xlink.SetNewChangeset(resultCset.GUID);
        }

        /// <summary>
        /// A known destination branch id (greater than zero) is simply fetched. Otherwise the
        /// changeset the result xlink points to is loaded, and CS_NOT_FOUND is thrown if it doesn't
        /// exist. The branch is then expanded through XlinkBranchExpander using the server
        /// adapters, which may create a branch. The resulting id is stored in dstBrId, so later
        /// calls for this source take the first path.
        /// </summary>
        static BranchInfo SolveXlinkBranchInfo(
            uint orgId,
            MergeSource xlinkMergeSource,
            Xlink resultXlink,
            BranchInfo parentDstBrInfo,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerBranchHandler brHandler,
            IServerItemHandler itemHandler)
        {
            if (xlinkMergeSource.dstBrId > 0)
            {
                return brHandler.GetBranchInfo(
                    orgId,
                    xlinkMergeSource.repInfo.Id,
                    xlinkMergeSource.dstBrId,
                    trId,
                    user,
                    clientMachine);
            }

            ChangesetInfo xlinkResultCset = itemHandler.GetChangesetInfo(
                orgId,
                xlinkMergeSource.repInfo.Id,
                resultXlink.ChangesetGuid,
                trId,
                user,
                clientMachine);

            if (xlinkResultCset == null)
            {
                throw new CmException(
                    "CS_NOT_FOUND",
                    string.Format(
                        "cs:{0}@{1}",
                        resultXlink.ChangesetGuid,
                        xlinkMergeSource.repInfo.GetRepSpec()));
            }

            string relativePath = string.Empty;

            BranchInfo xlinkExpansionBrInfo =
                XlinkBranchExpander.GetXlinkExpansionBranchInfo(
                    xlinkMergeSource.repInfo,
                    relativePath,
                    resultXlink,
                    xlinkResultCset.ChangesetId,
                    parentDstBrInfo,
                    parentDstBrInfo,
                    true,
                    new XlinkRulesUpdater(resultXlink),
                    new MergeToBranchExpansionGetBranchInfo(
                        orgId,
                        trId,
                        user,
                        clientMachine,
                        brHandler),
                    new MergeToBranchExpansionCreateBranch(
                        orgId,
                        trId,
                        user,
                        clientMachine,
                        brHandler),
                    new MergeToBranchExpansionGetChangesetInfo(orgId, trId));

            xlinkMergeSource.dstBrId = xlinkExpansionBrInfo.Id;
            return xlinkExpansionBrInfo;
        }

        static void DeletedCreatedXlinkChangesets(
            uint orgId,
            List<MergeToResult.XlinkChangeset> createdXlinkChangesets,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Nothing to roll back when no xlink changeset was created.
            if (createdXlinkChangesets.Count == 0)
            {
                return;
            }

            IServerItemHandler itemHandler =
                ServiceGarage.Get().FindService<IServerItemHandler>("ItemHandler");

            // Each deletion has its own try, so one failure is logged and the remaining changesets
            // are still deleted.
            foreach (MergeToResult.XlinkChangeset xlinkChangeset in createdXlinkChangesets)
            {
                try
                {
                    // The repository is looked up by name because XlinkChangeset only stores the
                    // repository name.
                    RepositoryInfo repInfo = Codice.CM.Data.RepositoryQueryFactory.Get().
                        GetRepositoryInfoByName(orgId, xlinkChangeset.RepositoryName);

                    itemHandler.DeleteChangeset(
                        orgId,
                        repInfo.Id,
                        xlinkChangeset.ChangesetId,
                        trId,
                        user,
                        clientMachine);

                    mOperationsLog.InfoFormat(
                        "Deleted changeset in merge-to rollback (cs:{0}@rep:{1})",
                        xlinkChangeset.ChangesetId,
                        xlinkChangeset.RepositoryName);
                }
                catch (Exception ex)
                {
                    mOperationsLog.ErrorFormat(
                        "Error deleting changeset in merge-to rollback (cs:{0}@rep:{1}). Error:{2}{3}{4}",
                        xlinkChangeset.ChangesetId,
                        xlinkChangeset.RepositoryName,
                        ex.Message, Environment.NewLine, ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// The first argument joins changeset and repository name. For example, changeset 12 in
        /// repository "code" gives "12@code"; the second argument is the destination branch name.
        /// </summary>
        static CmException BuildConflictsException(
            uint orgId,
            MergeSource source)
        {
            return new CmException("MERGE_TO_FOUND_CONFLICTS",
                 string.Format("{0}@{1}", source.srcCsetId, source.repInfo.Name),
                 ResolveBranchName.GetBranchName(orgId, source.repInfo.Id, source.dstBrId));
        }

        static CmException BuildEncryptedConflictsException(
            uint orgId,
            MergeSource source,
            CmException encryptionException)
        {
            return new CmException(encryptionException,
                   "MERGE_TO_FOUND_ENCRYPTED_CONFLICTS",
                   string.Format("{0}@{1}", source.srcCsetId, source.repInfo.Name),
                   ResolveBranchName.GetBranchName(orgId, source.repInfo.Id, source.dstBrId));
        }

        /// <summary>
        /// Does nothing unless info logging is on, so the branch name lookup is skipped as well.
        /// </summary>
        static void LogOperation(uint orgId, MergeSource source, MergeToResult result, long brHeadCsetId)
        {
            if (!mOperationsLog.IsInfoEnabled())
            {
                return;
            }

            mOperationsLog.InfoFormat("MergeTo leaves 2 heads on branch {0}@{1}. A merge from the created cset ({2}) to the branch head ({3}) is needed.",
                ResolveBranchName.GetBranchName(orgId, source.repInfo.Id, source.dstBrId),
                source.repInfo.Name,
                result.CreatedChangesetId,
                brHeadCsetId);
        }

        static readonly ILog mOperationsLog = LogManager.GetLogger("Operations");
    }
}
