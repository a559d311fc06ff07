/*
 * Pairs a deleted file with an added file of similar content. Added files are registered first
 * with AddAddedCandidates, which buckets text and binary files by extension in separate maps. It
 * ignores symlinks, nodes without revision info and other types. FindAddedFor looks in the bucket
 * matching the deleted file's kind and extension and filters it by the requested name, parent and
 * level rules. It then scores the rest: text files by a content diff through the two text
 * providers, binary files by size alone. The best candidate within the size-adjusted allowed
 * changes per unit is removed from its bucket and returned.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal class SimilarFileCandidateFinder
    {
        /// <summary>
        /// Every mode is already limited to the deleted file's extension bucket. SameNameOnly also
        /// requires the same name, RenamedWithSameExtensionOnly requires the same parent node and
        /// skips the level check, and SameExtensionOnly adds no name rule.
        /// </summary>
        internal enum AllowedCandidates
        {
            SameNameOnly,
            RenamedWithSameExtensionOnly,
            SameExtensionOnly
        }

        internal SimilarFileCandidateFinder(
            DiffOptions diffOptions,
            Codice.Client.BaseCommands.Sync.Pull.Data.IPlasticCachedDownloader plasticDataDownloader)
        {
            mDiffOptions = diffOptions;

            // One comparable builder is shared by the deleted-side and added-side text providers.
            SimilarityMatcherTxtDiffComparableBuilder builder =
                new SimilarityMatcherTxtDiffComparableBuilder(true);

            mDeletedTxtDiffProvider =
                new DeletedTxtDiffContentProvider(
                    plasticDataDownloader, builder);

            mAddedTxtDiffProvider =
                new AddedTxtDiffContentProvider(
                    plasticDataDownloader, builder);
        }

        internal void AddAddedCandidates(
            IEnumerable<TreeChangedNode> addedFilesCandidates)
        {
            foreach (TreeChangedNode addedFilesCandidate in addedFilesCandidates)
            {
                // Only text and binary revisions are indexed; any other type falls through both
                // checks below.
                if (addedFilesCandidate.RevInfo == null)
                    continue;

                if (addedFilesCandidate.RevInfo.Type ==
                    EnumRevisionType.enSymLink)
                    continue;

                string extension = ExtensionProvider.GetExtension(
                    addedFilesCandidate.Name);

                if (addedFilesCandidate.RevInfo.Type ==
                    EnumRevisionType.enTextFile)
                {
                    AddCandidate(
                        addedFilesCandidate,
                        extension,
                        mAddedTxtFilesByExtension);
                    continue;
                }

                if (addedFilesCandidate.RevInfo.Type ==
                    EnumRevisionType.enBinaryFile)
                {
                    AddCandidate(
                        addedFilesCandidate,
                        extension,
                        mAddedBinFilesByExtension);
                }
            }
        }

        /// <summary>
        /// Returns the most similar added file for deleted, or null, and removes the returned node
        /// from its bucket so it is not matched twice.
        /// </summary>
        internal TreeChangedNode FindAddedFor(
            TreeChangedNode deleted,
            int lvlsToMatch,
            AllowedCandidates allowed)
        {
            if (deleted.RevInfo == null)
                return null;

            // Deleted symlinks and nodes of type enNone are never matched.
            if (deleted.RevInfo.Type == EnumRevisionType.enSymLink ||
                deleted.RevInfo.Type == EnumRevisionType.enNone)
                return null;

            bool isTxtFile = deleted.RevInfo.Type == EnumRevisionType.enTextFile;

            // Text files above the configured size are not diffed at all; binary files have no
            // such limit here.
            if (isTxtFile && deleted.RevInfo.Size > mDiffOptions.TxtMatchingMaxAllowedSizeInBytes)
                return null;

            // A text file is only compared with added text files, and a binary file only with
            // added binary files.
            Dictionary<string, IList<TreeChangedNode>> addedFilesByExtension = isTxtFile ?
                mAddedTxtFilesByExtension :
                mAddedBinFilesByExtension;

            string extension = ExtensionProvider.GetExtension(deleted.Name);

            if (!addedFilesByExtension.TryGetValue(
                    extension, out IList<TreeChangedNode> candidates))
            {
                return null;
            }

            IList<TreeChangedNode> validCandidates =
                GetValidCandidates(deleted, lvlsToMatch, allowed, candidates);

            if (validCandidates.Count == 0)
                return null;

            TreeChangedNode candidate = isTxtFile ?
                GetBestTxtCandidate(deleted, validCandidates) :
                GetBestBinCandidate(deleted, validCandidates);

            if (candidate == null)
                return null;

            // Only the winner leaves the bucket; candidates that failed this time stay for other
            // deleted files.
            candidates.Remove(candidate);

            if (candidates.Count == 0)
                addedFilesByExtension.Remove(extension);

            return candidate;
        }

        /// <summary>
        /// Scans with a tightening threshold: each accepted value becomes the new limit, and a
        /// value equal to the limit is skipped once a best exists. So the first candidate with the
        /// lowest value wins, and zero stops the scan. E.g. limit 0.4 and values 0.5, 0.3, 0.3, 0.1
        /// pick the fourth candidate.
        /// </summary>
        TreeChangedNode GetBestTxtCandidate(
            TreeChangedNode deleted, IList<TreeChangedNode> validCandidates)
        {
            mDeletedTxtDiffProvider.ResetDiffComparable();
            mAddedTxtDiffProvider.DownloadAllReusedRevisionData(validCandidates);

            TreeChangedNode bestCandidate = null;

            double maxAllowedChangesPerUnit = GetCandidateMaxAllowedChangesPerUnit(
                deleted.RevInfo.Size, mDiffOptions.TxtMatchingAllowedChangesPerUnit);

            foreach (TreeChangedNode candidate in validCandidates)
            {
                double changesPerUnit =
                    FileSimilarityCalculator.GetTxtChangesPerUnit(
                        deleted,
                        candidate,
                        maxAllowedChangesPerUnit,
                        mDeletedTxtDiffProvider,
                        mAddedTxtDiffProvider);

                if (changesPerUnit > maxAllowedChangesPerUnit)
                    continue;

                if (changesPerUnit == maxAllowedChangesPerUnit &&
                    bestCandidate != null)
                {
                    continue;
                }

                bestCandidate = candidate;
                maxAllowedChangesPerUnit = changesPerUnit;

                if (maxAllowedChangesPerUnit == 0)
                    return bestCandidate;
            }

            return bestCandidate;
        }

        /// <summary>
        /// Same selection as GetBestTxtCandidate, but scored only from the deleted revision size
        /// and the candidate's CheckinData size.
        /// </summary>
        TreeChangedNode GetBestBinCandidate(
            TreeChangedNode deleted, IList<TreeChangedNode> validCandidates)
        {
            TreeChangedNode bestCandidate = null;

            double maxAllowedChangesPerUnit = GetCandidateMaxAllowedChangesPerUnit(
                deleted.RevInfo.Size, mDiffOptions.BinMatchingAllowedChangesPerUnit);

            foreach (TreeChangedNode candidate in validCandidates)
            {
                double changesPerUnit =
                    FileSimilarityCalculator.GetBinChangesPerUnit(
                        deleted.RevInfo.Size,
                        candidate.CheckinData.Size,
                        maxAllowedChangesPerUnit);

                if (changesPerUnit > maxAllowedChangesPerUnit)
                    continue;

                if (changesPerUnit == maxAllowedChangesPerUnit &&
                    bestCandidate != null)
                {
                    continue;
                }

                bestCandidate = candidate;
                maxAllowedChangesPerUnit = changesPerUnit;

                if (maxAllowedChangesPerUnit == 0)
                    return bestCandidate;
            }

            return bestCandidate;
        }

        static IList<TreeChangedNode> GetValidCandidates(
            TreeChangedNode deleted, int lvlsToMatch, AllowedCandidates allowed,
            IList<TreeChangedNode> extensionAddedFiles)
        {
            IList<TreeChangedNode> candidates = new List<TreeChangedNode>();

            foreach (TreeChangedNode candidate in extensionAddedFiles)
            {
                if (IsValidCandidate(
                        deleted, candidate, lvlsToMatch, allowed))
                    candidates.Add(candidate);
            }

            return candidates;
        }

        /// <summary>
        /// RenamedWithSameExtensionOnly accepts any candidate under the same parent node, ignoring
        /// names and levels. Otherwise a zero lvlsToMatch skips the parent-name check, and a
        /// non-zero one requires exactly that many matched levels.
        /// </summary>
        static bool IsValidCandidate(
            TreeChangedNode deleted,
            TreeChangedNode added,
            int lvlsToMatch,
            AllowedCandidates allowed)
        {
            if (allowed == AllowedCandidates.RenamedWithSameExtensionOnly)
                return added.Parent == deleted.Parent;

            if (allowed == AllowedCandidates.SameNameOnly
                && deleted.Name != added.Name)
                return false;

            if (lvlsToMatch == 0)
                return true;

            return lvlsToMatch == MatchedParentNameLvlsCalculator
                .GetMatchedParentNameLvls(deleted, added, lvlsToMatch);
        }

        /// <summary>
        /// Appends addeFile to the list for its extension, creating that list on first use.
        /// </summary>
        static void AddCandidate(
            TreeChangedNode addeFile,
            string extension,
            Dictionary<string, IList<TreeChangedNode>> addedFilesByExtension)
        {
            if (!addedFilesByExtension.TryGetValue(
                    extension, out IList<TreeChangedNode> candidates))
            {
                candidates = new List<TreeChangedNode>();
                addedFilesByExtension.Add(extension, candidates);
            }

            candidates.Add(addeFile);
        }

        /// <summary>
        /// Scales the allowed ratio by file size: unchanged up to
        /// SIZE_LIMIT_FOR_STANDARD_ALLOWED_CHANGES, halved above it, and quartered above
        /// SIZE_LIMIT_FOR_BIG_FILES_ALLOWED_CHANGES. E.g. with 0.4, 5000 bytes gives 0.4, 50000
        /// gives 0.2 and 300000 gives 0.1.
        /// </summary>
        static double GetCandidateMaxAllowedChangesPerUnit(
            long fileSize, double maxAllowedChangesPerUnit)
        {
            if (fileSize <= SIZE_LIMIT_FOR_STANDARD_ALLOWED_CHANGES)
                return maxAllowedChangesPerUnit;

            // For big files, the optimal value should be closer to the amount of changed bytes instead of
            // the amount of changed lines + maxAllowedChangesPerUnit

            if (fileSize > SIZE_LIMIT_FOR_BIG_FILES_ALLOWED_CHANGES)
                return maxAllowedChangesPerUnit / 4;
            
            return maxAllowedChangesPerUnit / 2;
        }

        const long SIZE_LIMIT_FOR_STANDARD_ALLOWED_CHANGES = 10240L; // 10KB
        const long SIZE_LIMIT_FOR_BIG_FILES_ALLOWED_CHANGES = 201400L;

        /// <summary>
        /// Added text files by extension; FindAddedFor empties these lists, and an extension is
        /// removed once its list is empty.
        /// </summary>
        readonly Dictionary<string, IList<TreeChangedNode>> mAddedTxtFilesByExtension =
            new Dictionary<string, IList<TreeChangedNode>>();

        /// <summary>
        /// Added binary files by extension, maintained the same way as the text map.
        /// </summary>
        readonly Dictionary<string, IList<TreeChangedNode>> mAddedBinFilesByExtension =
            new Dictionary<string, IList<TreeChangedNode>>();

        readonly DeletedTxtDiffContentProvider mDeletedTxtDiffProvider;
        readonly AddedTxtDiffContentProvider mAddedTxtDiffProvider;
        readonly DiffOptions mDiffOptions;
    }
}
