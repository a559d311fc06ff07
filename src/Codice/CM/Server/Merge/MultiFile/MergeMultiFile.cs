/*
 * Detects refactorings that span several files in a merge and groups their conflicts. It runs
 * staged calculations: deleted-conflict candidates per language, added-difference candidates from
 * source and destination adds and modifies, possible move contributors, multi-file semantic
 * differences, and finally refactor groups. Each stage gets the shared items,
 * contributorTreeNodes, settings and cancel token. The calculation returns null as soon as a stage
 * yields nothing. When groups exist, MergeConflictsAdapter reshapes the conflicts, and the move
 * contributors are attached for the later solving step.
 */
using System.Collections.Generic;

using PlasticGui.WorkspaceWindow.Merge.MultiFile;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.SemanticMerge;
using Codice.CM.SemanticMerge.MultiFile;
using static Codice.CM.SemanticMerge.TextComparer;
using Codice.CM.Server;
using Codice.CM.Server.Diff;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Tree;

namespace Codice.CM.Server.Merge.MultiFile
{
    internal static class MergeMultiFile
    {
        /// <summary>
        /// Returns null when there are no result conflicts, no deleted candidates, neither added
        /// candidate kind, or no refactor groups. Otherwise it returns the adapted result.
        /// </summary>
        internal static MultiFileMergeTreeResult Calculate(
            uint orgId,
            CalculateMergeResult mergeResult,
            IDataDecryptor decryptor,
            SEID user)
        {
            MergeTreeResult mergeConflicts = mergeResult.Result.ResultConflicts;

            if (mergeConflicts == null)
                return null;

            // One comparer setting is passed to every stage, so all stages tokenize and compare
            // text the same way.
            TextComparer.Settings settings = new TextComparer.Settings(TextDiffTokenTypes.ALL, false);
            var cancelToken = new CancelToken();

            // Passed to the move-contributor calculation and later to MergeConflictsAdapter, which
            // resolves conflict item ids through it.
            var items = new MergeItems();
            var refactorGroups = new List<RefactorGroup>();
            ContributorTreeNodes contributorTreeNodes = new ContributorTreeNodes();
            // Its count is checked only after it has been passed to the deleted-candidate
            // calculation.
            var addProcessedCandidates = new Dictionary<Language,
                AddedConflictCandidates>();
            // Wraps org, decryptor and user so the calculators can fetch revision contents into
            // temporary files.
            var getRevisionContent = new GetRevisionContent(
                orgId, decryptor, user);

            mLog.Debug("Calculating deleted and added conflict candidates");

            Dictionary<Language, DeletedConflictCandidates>
                conflictCandidatesByLanguage =
                    DeletedConflictCandidatesCalculator.CalculateByLanguage(
                        mergeConflicts, settings, addProcessedCandidates,
                        contributorTreeNodes, getRevisionContent, cancelToken);

            if (conflictCandidatesByLanguage.Count == 0)
            {
                mLog.Debug("There are no deleted conflict candidates");
                return null;
            }

            mLog.Debug("Calculating added difference candidates");

            List<Difference> dstAdds;
            List<Difference> dstModifies;
            // Destination adds and modifies come from diffing the ancestor tree against the
            // destination tree. Source changes come from the conflict lists instead.
            GetDstChanges(mergeResult, out dstAdds, out dstModifies);

            Dictionary<Language, AddedDifferenceCandidates>
                addDifferenceCandidatesByLanguage =
                    AddedDifferenceCandidatesCalculator.CalculateByLanguage(
                        GetSrcAdds(mergeConflicts.AddsToApply),
                        GetSrcModifies(mergeConflicts.FilesModifiedOnSource),
                        dstAdds, dstModifies,
                        settings,
                        conflictCandidatesByLanguage,
                        contributorTreeNodes,
                        getRevisionContent,
                        cancelToken);

            // The process continues if either kind of added candidate exists.
            if ((addProcessedCandidates.Count == 0) &&
                (addDifferenceCandidatesByLanguage.Count == 0))
            {
                mLog.Debug("There are no added conflict and difference candidates");
                return null;
            }

            mLog.Debug("Calculating possible move contributors");

            Dictionary<Language, List<MergeMoveContributor>>
                moveContributorsByLanguage =
                    PossibleMoveContributorsCalculator.CalculateByLanguage(
                        conflictCandidatesByLanguage,
                        addProcessedCandidates,
                        addDifferenceCandidatesByLanguage,
                        contributorTreeNodes,
                        items,
                        getRevisionContent,
                        cancelToken);

            mLog.Debug("Calculating multi-file differences");

            var multiFileDifferences = new List<SemanticDiffInfoPair>();

            RefactorGroupConflictsCalculator.CalculateMultiFileDiffsByLanguage(
                multiFileDifferences,
                moveContributorsByLanguage,
                settings,
                cancelToken);

            mLog.Debug("Calculating refactor groups");

            RefactorGroupConflictsCalculator.CalculateRefactorGroups(
                refactorGroups,
                multiFileDifferences,
                new DeclarationItemDescriptor(),
                cancelToken);

            if (refactorGroups.Count == 0)
            {
                mLog.Debug("There are no refactor groups");
                return null;
            }

            // MoveContributors is kept on the result because MergeToMultiFileConflicts picks them
            // by the group's language.
            var result = MergeConflictsAdapter.Adapt(
                mergeConflicts, items, refactorGroups);
            result.MoveContributors = moveContributorsByLanguage;
            return result;
        }

        /// <summary>
        /// Xlink changes are skipped. Statuses other than Added and Changed are dropped.
        /// </summary>
        static void GetDstChanges(
            CalculateMergeResult mergeResult,
            out List<Difference> dstAdds,
            out List<Difference> dstModifies)
        {
            var dstDiff = new DiffTree();
            dstDiff.Diff(mergeResult.AncestorTree, mergeResult.DstTree);

            List<Difference> differences = dstDiff.GetAll();

            dstAdds = new List<Difference>();
            dstModifies = new List<Difference>();
            foreach (Difference difference in differences)
            {
                if (difference is DiffXlinkChanged)
                    continue;

                if (difference.Status == Difference.DiffNodeStatus.Added)
                    dstAdds.Add(difference);
                else if (difference.Status == Difference.DiffNodeStatus.Changed)
                    dstModifies.Add(difference);
            }
        }

        /// <summary>
        /// Collects the source side of each file conflict, leaving out xlink changes.
        /// </summary>
        static List<Difference> GetSrcModifies(
            MergeConflictArray fileConflictList)
        {
            var modifies = new List<Difference>();

            foreach (FileConflict conflict in fileConflictList)
            {
                if (conflict.Src is DiffXlinkChanged)
                    continue;

                modifies.Add(conflict.Src);
            }

            return modifies;
        }

        /// <summary>
        /// Copies the source adds, leaving out xlink changes.
        /// </summary>
        static List<Difference> GetSrcAdds(
            List<DiffChanged> addsToApply)
        {
            var adds = new List<Difference>();

            foreach (DiffChanged change in addsToApply)
            {
                if (change is DiffXlinkChanged)
                    continue;

                adds.Add(change);
            }

            return adds;
        }

        static readonly ILog mLog = LogManager.GetLogger("MergeMultiFile");

        /// <summary>
        /// Fetches a revision's stored data and writes it, decrypted, to a temporary file, using
        /// the org, decryptor and user captured at construction.
        /// </summary>
        class GetRevisionContent :
            PlasticGui.WorkspaceWindow.Merge.MultiFile.IGetRevisionContent
        {
            readonly uint mOrgId;
            readonly IDataDecryptor mDecryptor;

            readonly SEID mUser;

            internal GetRevisionContent(
                uint orgId, IDataDecryptor decryptor, SEID user)
            {
                mOrgId = orgId;
                mDecryptor = decryptor;
                mUser = user;
            }

            void
                PlasticGui.WorkspaceWindow.Merge.MultiFile.IGetRevisionContent.
                WriteToTemporaryFile(RevisionInfo revInfo, string tmpFile)
            {
                DataFromDB.DecryptAndWriteToTemporaryFile(
                    mOrgId,
                    revInfo.RepId,
                    revInfo.Id,
                    tmpFile,
                    mDecryptor,
                    mUser);
            }
        }
    }
}
