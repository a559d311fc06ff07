/*
 * Matches each deleted candidate against every declaration the same side added to a different
 * file, whether that file is in conflict or came through a one-sided difference. Each match that
 * passes CanBeMoved turns both files into MergeMoveContributor entries, with content paths from
 * the shared ContributorTreeNodes cache. It also records in items the conflict or difference each
 * file came from. The result holds, per language, the files that may take part in a multi-file
 * merge.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.Tree;
using Codice.Utils;

using PlasticGui.WorkspaceWindow.Merge.MultiFile;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// Pairs each deleted candidate with the declarations the same side added to another file
    /// that could be it (same kind, and the same name or much the same content). The files of
    /// both become contributors of the multi-file merge, and items learns which conflict or
    /// difference each comes from.
    /// </summary>
    public static class PossibleMoveContributorsCalculator
    {
        public static Dictionary<Language, List<MergeMoveContributor>> CalculateByLanguage(
            Dictionary<Language, DeletedConflictCandidates> deletedCandidatesByLanguage,
            Dictionary<Language, AddedConflictCandidates> addedConflictCandidatesByLanguage,
            Dictionary<Language, AddedDifferenceCandidates> addedDifferenceCandidatesByLanguage,
            ContributorTreeNodes contributorTreeNodes,
            MergeItems items,
            IGetRevisionContent getRevisionContent,
            CancelToken cancelToken)
        {
            var result = new Dictionary<Language, List<MergeMoveContributor>>();
            // One measurer serves every comparison of the call.
            DeclarationModificationMeasurer measurer = new DeclarationModificationMeasurer();

            foreach (KeyValuePair<Language, DeletedConflictCandidates> deletedByLanguage
                in deletedCandidatesByLanguage)
            {
                Language language = deletedByLanguage.Key;
                var contributors = new Dictionary<long, MergeMoveContributor>();

                foreach (bool isSrc in new bool[] { true, false })
                {
                    // Source deletions are matched only with source additions, and destination
                    // deletions only with destination additions, since one contributor makes a
                    // move.
                    List<CandidateDeclaration> added = new List<CandidateDeclaration>();

                    AddedConflictCandidates addedConflicts;
                    if (addedConflictCandidatesByLanguage.TryGetValue(language, out addedConflicts))
                        added.AddRange(addedConflicts.Get(isSrc));

                    AddedDifferenceCandidates addedDifferences;
                    if (addedDifferenceCandidatesByLanguage.TryGetValue(language, out addedDifferences))
                        added.AddRange(addedDifferences.Get(isSrc));

                    foreach (CandidateDeclaration deleted in deletedByLanguage.Value.Get(isSrc))
                    {
                        if (cancelToken.IsCancelled())
                            return result;

                        foreach (CandidateDeclaration candidate in added)
                        {
                            // A declaration deleted and added in the same file is not a move
                            // between files.
                            if (candidate.ItemId == deleted.ItemId)
                                continue;

                            if (!CanBeMoved(deleted, candidate, measurer))
                                continue;

                            AddContributor(contributors, language, deleted,
                                contributorTreeNodes, items, getRevisionContent);
                            AddContributor(contributors, language, candidate,
                                contributorTreeNodes, items, getRevisionContent);
                        }
                    }
                }

                // A match always adds two items with different ids, so a language with any match
                // has at least two contributors; a language with none is left out.
                if (contributors.Count > 1)
                    result.Add(language, new List<MergeMoveContributor>(contributors.Values));
            }

            return result;
        }

        static bool CanBeMoved(
            CandidateDeclaration deleted,
            CandidateDeclaration added,
            DeclarationModificationMeasurer measurer)
        {
            if (!MovedCandidateChecker.CanBeMoved(deleted.Node, added.Node))
                return false;

            // Same kind and same name count as a move without measuring content; otherwise the
            // contents must be close enough.
            if (deleted.Node.Declaration.Identifier == added.Node.Declaration.Identifier)
                return true;

            return measurer.IsSimilarEnough(
                deleted.Node.Declaration, added.Node.Declaration, null);
        }

        static void AddContributor(
            Dictionary<long, MergeMoveContributor> contributors,
            Language language,
            CandidateDeclaration candidate,
            ContributorTreeNodes contributorTreeNodes,
            MergeItems items,
            IGetRevisionContent getRevisionContent)
        {
            // A file matched several times is built once. The first candidate seen for it decides
            // its revisions and how items records it.
            if (contributors.ContainsKey(candidate.ItemId))
                return;

            // A revision the contributor lacks gives a null path, which the multi-file tree parses
            // as an empty file.
            string basePath = contributorTreeNodes.GetContentPath(
                candidate.BaseRev, candidate.Extension, getRevisionContent);
            string srcPath = contributorTreeNodes.GetContentPath(
                candidate.SrcRev, candidate.Extension, getRevisionContent);
            string dstPath = contributorTreeNodes.GetContentPath(
                candidate.DstRev, candidate.Extension, getRevisionContent);

            // The encoding is read from the destination content first, then source, then base.
            contributors.Add(candidate.ItemId, new MergeMoveContributor(
                candidate.ItemId, language, basePath, srcPath, dstPath,
                GetEncoding(dstPath ?? srcPath ?? basePath)));

            // Conflict candidates are recorded by conflict; one-sided ones are recorded by item
            // under the side that added them.
            if (candidate.Conflict != null)
                items.AddConflict(candidate.Conflict, candidate.ItemId);
            else if (candidate.IsSrc)
                items.AddSrcDifference(candidate.ItemId, candidate.Difference);
            else
                items.AddDstDifference(candidate.ItemId, candidate.Difference);
        }

        static Encoding GetEncoding(string path)
        {
            if (path == null)
                return new UTF8Encoding(false);

            // Byte order mark detection is on, and Peek forces the first read so CurrentEncoding
            // reflects any mark. Without a mark it stays UTF-8 without BOM, as for a missing path.
            using (StreamReader reader = new StreamReader(path, new UTF8Encoding(false), true))
            {
                reader.Peek();
                return reader.CurrentEncoding;
            }
        }
    }
}
