/*
 * Solves each refactor group found by the multi-file merge automatically. For a group, it picks
 * the move contributors of the group's language whose items belong to it. It gives each one a
 * temporary result path and encoding in parallel lists, and runs a semantic multi-file merge. Each
 * contributor's outcome then becomes a delete to apply, a discarded file, or an intermediate file
 * conflict, possibly queued for upload. Processing stops at the first group whose merge fails.
 * Entries already appended for earlier groups stay in the output lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.Tree;
using Codice.CM.Client.Differences;
using Codice.CM.Server;
using Codice.CM.SemanticMerge;
using Codice.CM.SemanticMerge.MultiFile;
using static Codice.CM.SemanticMerge.TextComparer;
using Codice.Utils;

namespace Codice.CM.Server.Merge.MultiFile
{
    internal static class MergeToMultiFileConflicts
    {
        /// <summary>
        /// Returns true when there is nothing to solve or every group merged, and false at the
        /// first group that fails.
        /// </summary>
        internal static bool TryToSolveMultiFileConflicts(
            MultiFileMergeTreeResult multiFileMergeResult,
            List<IntermediateFileConflict> solvedFileConflicts,
            List<RevisionInfo> revInfoToUpload,
            List<string> filesToUpload,
            HashAlgorithmType hashAlgorithmType)
        {
            if (multiFileMergeResult == null)
                return true;

            foreach (MultiFileConflict multiFileConflict
                in multiFileMergeResult.MultiFileConflicts)
            {
                var moveContributors = new List<MergeMoveContributor>();
                var resultPaths = new List<string>();
                var resultEncodings = new List<Encoding>();
                string @extension = string.Empty;

                // The dictionary is indexed directly by the group's language, so that language
                // must have an entry.
                foreach (MergeMoveContributor contributor
                    in multiFileMergeResult.MoveContributors[
                        multiFileConflict.RefactorGroup.Language])
                {
                    if (!multiFileConflict.RefactorGroup.ItemIds.Contains(
                        contributor.ItemId))
                        continue;

                    moveContributors.Add(contributor);
                    // moveContributors, resultPaths and resultEncodings grow together, so index i
                    // refers to the same contributor in all three.
                    resultPaths.Add(TempPath.GetTempFilePath());
                    resultEncodings.Add(contributor.ResultEncoding);

                    // The extension comes from the first contributor that yields a non-empty one,
                    // trying source, then base, then destination path. For example, a source path
                    // ending in "Shape.cs" gives ".cs".
                    if (string.IsNullOrEmpty(@extension))
                        extension = Path.GetExtension(
                            contributor.SrcPath ??
                            contributor.BasePath ??
                            contributor.DstPath);
                }

                if (!SolveMultiFileConflict(
                    moveContributors, resultPaths, resultEncodings, multiFileConflict.RefactorGroup.Language, extension))
                {
                    // Only this group's temporary outputs are deleted before giving up.
                    TmpFSHelper.DeleteTmpFiles(resultPaths);
                    return false;
                }

                ApplyMultiFileConflictResult(
                    multiFileMergeResult,
                    solvedFileConflicts,
                    revInfoToUpload,
                    filesToUpload,
                    hashAlgorithmType,
                    multiFileConflict,
                    moveContributors,
                    resultPaths);
            }

            return true;
        }

        /// <summary>
        /// Builds base, destination and source trees from the contributors, and picks a parser by
        /// language and extension. The merge writes one file per contributor into resultPaths,
        /// ignoring end-of-line whitespace differences.
        /// </summary>
        static bool SolveMultiFileConflict(
            List<MergeMoveContributor> moveContributors,
            List<string> resultPaths,
            List<Encoding> resultEncodings,
            Language language, string @extension)
        {
            MultiFileDifferencesCalculator.BuildMultiFileTreeNodes(
                moveContributors,
                out TreeNode baseTreeNode,
                out TreeNode dstTreeNode,
                out TreeNode srcTreeNode);

            var source = new SemanticMergeSource(
                SemanticParserCache.GetSemanticParser(new LanguageInfo(language, extension)));

            source.Initialize(dstTreeNode, baseTreeNode, srcTreeNode);

            return AutomaticSemanticMergeMultiFile.Merge(
                source,
                resultPaths,
                resultEncodings,
                language,
                ComparisonMethodTypes.IgnoreEolWhiteSpaces,
                new TextComparer.Settings(TextDiffTokenTypes.ALL, false));
        }

        static void ApplyMultiFileConflictResult(
            MultiFileMergeTreeResult multiFileMergeResult,
            List<IntermediateFileConflict> solvedFileConflicts,
            List<RevisionInfo> revInfoToUpload,
            List<string> filesToUpload,
            HashAlgorithmType hashAlgorithmType,
            MultiFileConflict multiFileConflict,
            List<MergeMoveContributor> moveContributors,
            List<string> resultFiles)
        {
            // Walks contributors by index so resultFiles[i] is the merged output for
            // moveContributors[i].
            for (int i = 0; i < moveContributors.Count; i++)
            {
                MergeConflict conflict;
                multiFileConflict.Conflicts.
                    TryGetValue(moveContributors[i].ItemId, out conflict);

                // A deletion on the source side is applied as a delete, and the merged content is
                // discarded.
                if (conflict.SrcDiff != null &&
                    conflict.SrcDiff.Status ==
                    Difference.DiffNodeStatus.Deleted)
                {
                    multiFileMergeResult.Conflicts.DeletesToApply.Add(
                        (DiffChanged)conflict.SrcDiff);
                    TmpFSHelper.DeleteTmpFile(resultFiles[i]);
                }
                else if (conflict.DstDiff != null &&
                         conflict.DstDiff.Status ==
                         Difference.DiffNodeStatus.Deleted)
                {
                    // A deletion on the destination side is kept, so there is nothing to apply and
                    // the merged file is dropped.
                    TmpFSHelper.DeleteTmpFile(resultFiles[i]);
                }
                else
                {
                    IntermediateFileConflict intermediateFileConflict =
                        BuildIntermediateFileConflict(
                            conflict, resultFiles[i], hashAlgorithmType);

                    solvedFileConflicts.Add(intermediateFileConflict);

                    // When the merged hash equals the destination revision's hash, the destination
                    // already has this content, so nothing is uploaded.
                    if (conflict.DstDiff != null &&
                        intermediateFileConflict.ResultRevision.Hash.Equals(
                            conflict.DstDiff.RevInfo.Hash))
                    {
                        TmpFSHelper.DeleteTmpFile(resultFiles[i]);
                    }
                    else
                    {
                        // revInfoToUpload and filesToUpload are appended together, keeping their
                        // entries paired by index.
                        revInfoToUpload.Add(
                            intermediateFileConflict.ResultRevision);
                        filesToUpload.Add(resultFiles[i]);
                    }
                }
            }
        }

        /// <summary>
        /// One-sided entries, created from lone source or destination differences, get a synthetic
        /// conflict. Two-sided ones are handled as ordinary file conflicts.
        /// </summary>
        static IntermediateFileConflict BuildIntermediateFileConflict(
            MergeConflict conflict,
            string resultFile,
            HashAlgorithmType hashAlgorithmType)
        {
            if (conflict.SrcDiff == null)
                return BuildIntermediateFileConflictForDifference(
                    (DiffChanged)conflict.DstDiff,
                    resultFile, hashAlgorithmType);

            if (conflict.DstDiff == null)
                return BuildIntermediateFileConflictForDifference(
                    (DiffChanged)conflict.SrcDiff,
                    resultFile, hashAlgorithmType);

            return MergeToFileConflicts.BuildIntermediateFileConflict(
                (FileConflict)conflict, resultFile, hashAlgorithmType);
        }

        /// <summary>
        /// Derives the result revision from the difference's revision, with size and hash
        /// recalculated from the merged file. It pairs the difference with a DiffChanged built on
        /// the base revision when one exists, or on the revision itself otherwise.
        /// </summary>
        static IntermediateFileConflict BuildIntermediateFileConflictForDifference(
            DiffChanged src,
            string resultFile,
            HashAlgorithmType hashAlgorithmType)
        {
            RevisionInfo resultRevInfo = RevisionInfoCloner.CloneRevision(src.RevInfo);

            // Size and hash are written straight into the fields of resultRevInfo through the out
            // parameters.
            MergeToFiles.CalcFileInfo(
                resultFile,
                hashAlgorithmType,
                out resultRevInfo.Size,
                out resultRevInfo.Hash);

            var dst = new DiffChanged(
                src.Base != null ? src.Base : src.RevInfo, -1,
                src.Path, src.ParentItemId, src.Status);

            var intermediateFileConflict =
                new IntermediateFileConflict(src, dst);

            intermediateFileConflict.SetResultRevision(resultRevInfo);

            return intermediateFileConflict;
        }
    }
}
