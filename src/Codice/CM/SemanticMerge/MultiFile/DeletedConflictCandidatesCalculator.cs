/*
 * Walks the text-file conflicts of a merge: files changed on both sides, and files deleted on one
 * side and changed on the other. For each file whose language is known, it diffs base against
 * source and base against destination. Declarations a side deleted go to the returned per-language
 * buckets. Declarations it added go to the addedCandidates dictionary the caller passes, so one
 * pass fills both. Every file that gets this far records its item in
 * ContributorTreeNodes.ConflictItemIds.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.Tree;
using Codice.Utils;

using PlasticGui.WorkspaceWindow.Merge.MultiFile;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// Finds, in the text files in conflict (changed on both sides, or changed on one and
    /// deleted on the other), the declarations each side deleted, by language. The declarations
    /// each side added to those files are kept in addedCandidates along the way.
    /// </summary>
    public static class DeletedConflictCandidatesCalculator
    {
        public static Dictionary<Language, DeletedConflictCandidates> CalculateByLanguage(
            MergeTreeResult mergeConflicts,
            TextComparer.Settings settings,
            Dictionary<Language, AddedConflictCandidates> addedCandidates,
            ContributorTreeNodes contributorTreeNodes,
            IGetRevisionContent getRevisionContent,
            CancelToken cancelToken)
        {
            var result = new Dictionary<Language, DeletedConflictCandidates>();

            foreach (MergeConflictArray conflicts in new MergeConflictArray[] {
                mergeConflicts.FileConflicts,
                mergeConflicts.DeleteChangeConflicts,
                mergeConflicts.ChangeDeleteConflicts })
            {
                // A merge may lack one kind of conflict, so a null array is skipped.
                if (conflicts == null)
                    continue;

                foreach (MergeConflict conflict in conflicts)
                {
                    // Cancellation returns what was gathered so far, not an empty result.
                    if (cancelToken.IsCancelled())
                        return result;

                    AddConflictCandidates(
                        conflict, settings, result, addedCandidates,
                        contributorTreeNodes, getRevisionContent);
                }
            }

            return result;
        }

        static void AddConflictCandidates(
            MergeConflict conflict,
            TextComparer.Settings settings,
            Dictionary<Language, DeletedConflictCandidates> deletedCandidates,
            Dictionary<Language, AddedConflictCandidates> addedCandidates,
            ContributorTreeNodes contributorTreeNodes,
            IGetRevisionContent getRevisionContent)
        {
            // Either difference names the file, so whichever is present supplies the path, type
            // and item id.
            Difference anyDiff = conflict.SrcDiff ?? conflict.DstDiff;

            if (anyDiff == null || !CandidatesHelper.IsTextFile(anyDiff))
                return;

            string extension;
            Language language = CandidatesHelper.GetLanguage(anyDiff.Path, out extension);
            if (language == Language.None || language == Language.Unknown)
                return;

            RevisionInfo baseRev, srcRev, dstRev;
            CandidatesHelper.GetRevisions(conflict, out baseRev, out srcRev, out dstRev);

            // Without a base there is nothing to diff against, so the file gives no candidates.
            if (baseRev == null)
                return;

            LanguageInfo languageInfo = new LanguageInfo(language, extension);
            long itemId = CandidatesHelper.GetItemId(anyDiff);
            // The item is recorded before parsing, so it counts as in conflict even when its trees
            // fail to parse and it gives no candidates.
            contributorTreeNodes.ConflictItemIds.Add(itemId);

            foreach (bool isSrc in new bool[] { true, false })
            {
                List<TreeNode> deleted, added;
                // Source is done first. If the source trees fail, the file is dropped for both
                // sides. If only the destination fails, the source candidates already added stay.
                if (!CandidatesHelper.GetChangedDeclarations(
                        baseRev, isSrc ? srcRev : dstRev, languageInfo, settings,
                        contributorTreeNodes, getRevisionContent, out deleted, out added))
                    return;

                foreach (TreeNode node in deleted)
                {
                    CandidatesHelper.GetOrAdd(deletedCandidates, language).Get(isSrc).Add(
                        Build(node, isSrc, itemId, extension, baseRev, srcRev, dstRev, conflict));
                }

                foreach (TreeNode node in added)
                {
                    CandidatesHelper.GetOrAdd(addedCandidates, language).Get(isSrc).Add(
                        Build(node, isSrc, itemId, extension, baseRev, srcRev, dstRev, conflict));
                }
            }
        }

        static CandidateDeclaration Build(
            TreeNode node,
            bool isSrc,
            long itemId,
            string extension,
            RevisionInfo baseRev,
            RevisionInfo srcRev,
            RevisionInfo dstRev,
            MergeConflict conflict)
        {
            // Difference stays null here; later stages use a non-null Conflict to tell a conflict
            // candidate from a one-sided difference candidate.
            return new CandidateDeclaration
            {
                Node = node,
                IsSrc = isSrc,
                ItemId = itemId,
                Extension = extension,
                BaseRev = baseRev,
                SrcRev = srcRev,
                DstRev = dstRev,
                Conflict = conflict
            };
        }
    }
}
