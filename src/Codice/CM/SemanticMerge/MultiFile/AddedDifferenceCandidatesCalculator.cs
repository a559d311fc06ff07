/*
 * Builds, per language, the declarations each side added in files that side alone added or
 * modified, so they can be paired with declarations deleted in files in conflict. The four
 * difference lists are scanned in turn, each appending to the same result dictionary. A file is
 * parsed only when its language already has deleted candidates on the same side and its item is
 * not in ConflictItemIds. A cancel stops the scan, but what was gathered so far is still returned.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Tree;
using Codice.Utils;

using PlasticGui.WorkspaceWindow.Merge.MultiFile;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// Finds the declarations each side added to the text files only that side added or changed,
    /// for the languages that have deleted candidates: a declaration deleted in a file in
    /// conflict may have moved there.
    /// </summary>
    public static class AddedDifferenceCandidatesCalculator
    {
        public static Dictionary<Language, AddedDifferenceCandidates> CalculateByLanguage(
            List<Difference> srcAdds,
            List<Difference> srcModifies,
            List<Difference> dstAdds,
            List<Difference> dstModifies,
            TextComparer.Settings settings,
            Dictionary<Language, DeletedConflictCandidates> deletedCandidatesByLanguage,
            ContributorTreeNodes contributorTreeNodes,
            IGetRevisionContent getRevisionContent,
            CancelToken cancelToken)
        {
            var result = new Dictionary<Language, AddedDifferenceCandidates>();

            // Within each side the candidates follow this order, so the added files' declarations
            // come before the modified files'.
            AddCandidates(result, srcAdds, true, settings, deletedCandidatesByLanguage,
                contributorTreeNodes, getRevisionContent, cancelToken);
            AddCandidates(result, srcModifies, true, settings, deletedCandidatesByLanguage,
                contributorTreeNodes, getRevisionContent, cancelToken);
            AddCandidates(result, dstAdds, false, settings, deletedCandidatesByLanguage,
                contributorTreeNodes, getRevisionContent, cancelToken);
            AddCandidates(result, dstModifies, false, settings, deletedCandidatesByLanguage,
                contributorTreeNodes, getRevisionContent, cancelToken);

            return result;
        }

        static void AddCandidates(
            Dictionary<Language, AddedDifferenceCandidates> result,
            List<Difference> differences,
            bool isSrc,
            TextComparer.Settings settings,
            Dictionary<Language, DeletedConflictCandidates> deletedCandidatesByLanguage,
            ContributorTreeNodes contributorTreeNodes,
            IGetRevisionContent getRevisionContent,
            CancelToken cancelToken)
        {
            foreach (Difference difference in differences)
            {
                // Checked before each file, so a cancel takes effect between files; each later
                // AddCandidates call then returns at its first file.
                if (cancelToken.IsCancelled())
                    return;

                if (!CandidatesHelper.IsTextFile(difference))
                    continue;

                string extension;
                Language language = CandidatesHelper.GetLanguage(difference.Path, out extension);

                DeletedConflictCandidates deleted;
                // A side with no deleted candidates in this language has nothing its added
                // declarations could pair with, so those files are not parsed at all.
                if (!deletedCandidatesByLanguage.TryGetValue(language, out deleted) ||
                    deleted.Get(isSrc).Count == 0)
                    continue;

                long itemId = CandidatesHelper.GetItemId(difference);
                // Files of items that are in conflict are skipped here.
                if (contributorTreeNodes.ConflictItemIds.Contains(itemId))
                    continue;

                // An added file has no base to compare with, so null is passed as the base
                // revision.
                RevisionInfo baseRev =
                    difference.Status == Difference.DiffNodeStatus.Added ? null : difference.Base;
                RevisionInfo sideRev = difference.RevInfo;

                List<TreeNode> deletedNodes, addedNodes;
                // Files whose declarations can't be obtained are skipped with no error.
                if (!CandidatesHelper.GetChangedDeclarations(
                        baseRev, sideRev, new LanguageInfo(language, extension), settings,
                        contributorTreeNodes, getRevisionContent, out deletedNodes, out addedNodes))
                    continue;

                foreach (TreeNode node in addedNodes)
                {
                    // SrcRev and DstRev are set by side: for a src candidate SrcRev is the side's
                    // revision and DstRev the base, and for a dst candidate the reverse. For
                    // example, a declaration in a file the source added gets BaseRev null, SrcRev
                    // the file's revision and DstRev null.
                    CandidatesHelper.GetOrAdd(result, language).Get(isSrc).Add(
                        new CandidateDeclaration
                        {
                            Node = node,
                            IsSrc = isSrc,
                            ItemId = itemId,
                            Extension = extension,
                            BaseRev = baseRev,
                            SrcRev = isSrc ? sideRev : baseRev,
                            DstRev = isSrc ? baseRev : sideRev,
                            Difference = difference
                        });
                }
            }
        }
    }
}
