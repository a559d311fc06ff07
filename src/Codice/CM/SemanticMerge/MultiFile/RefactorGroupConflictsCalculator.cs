/*
 * Turns the move contributors of each language into multi-file trees and their base-to-source and
 * base-to-destination diffs. It then reads the moves in those diffs to join files into refactor
 * groups. CalculateMultiFileDiffsByLanguage must run first, because its pairs feed
 * CalculateRefactorGroups. That method registers all three trees in the descriptor, so every moved
 * node maps to its file's item. Items are joined by a union-find kept in a dictionary for each
 * language.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.Tree;
using Codice.Utils;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// Diffs the multi-file trees of each language and groups the files that declarations
    /// really moved between, on either side: files linked by a move, directly or through
    /// another file, form one refactor group.
    /// </summary>
    public static class RefactorGroupConflictsCalculator
    {
        public static void CalculateMultiFileDiffsByLanguage(
            List<SemanticDiffInfoPair> multiFileDifferences,
            Dictionary<Language, List<MergeMoveContributor>> moveContributorsByLanguage,
            TextComparer.Settings settings,
            CancelToken cancelToken)
        {
            foreach (KeyValuePair<Language, List<MergeMoveContributor>> contributors
                in moveContributorsByLanguage)
            {
                if (cancelToken.IsCancelled())
                    return;

                TreeNode baseTree, dstTree, srcTree;

                try
                {
                    MultiFileDifferencesCalculator.BuildMultiFileTreeNodes(
                        contributors.Value, out baseTree, out dstTree, out srcTree);
                }
                catch (Exception ex)
                {
                    // A language whose files fail to parse is logged and left out; the other
                    // languages go on.
                    mLog.DebugFormat("The {0} files can't be parsed: {1}",
                        contributors.Key, ex.Message);
                    continue;
                }

                DifferenceNodesCache srcDiff = DifferencesCalculator.Calculate(
                    baseTree, srcTree, settings, null, null);
                DifferenceNodesCache dstDiff = DifferencesCalculator.Calculate(
                    baseTree, dstTree, settings, null, null);

                multiFileDifferences.Add(new SemanticDiffInfoPair(
                    contributors.Key, baseTree, srcTree, dstTree, srcDiff, dstDiff));
            }
        }

        public static void CalculateRefactorGroups(
            List<RefactorGroup> refactorGroups,
            List<SemanticDiffInfoPair> multiFileDifferences,
            DeclarationItemDescriptor descriptor,
            CancelToken cancelToken)
        {
            foreach (SemanticDiffInfoPair pair in multiFileDifferences)
            {
                if (cancelToken.IsCancelled())
                    return;

                // All three trees are registered because a move's nodes come from the base tree
                // and a side tree.
                descriptor.AddTree(pair.BaseTree);
                descriptor.AddTree(pair.SrcTree);
                descriptor.AddTree(pair.DstTree);

                // A fresh map for each language keeps groups from spanning languages, while moves
                // on either side join the same groups.
                Dictionary<long, long> parents = new Dictionary<long, long>();

                LinkMovedItems(parents, pair.SrcDiff, descriptor);
                LinkMovedItems(parents, pair.DstDiff, descriptor);

                AddGroups(refactorGroups, pair.Language, parents);
            }
        }

        static void LinkMovedItems(
            Dictionary<long, long> parents,
            DifferenceNodesCache diff,
            DeclarationItemDescriptor descriptor)
        {
            foreach (DifferenceNodesCache.Moved moved in diff.GetMoved())
            {
                // Only moves that changed their parent container can cross files; moves inside a
                // container are skipped.
                if ((moved.Type & MovedType.ParentChanged) == 0)
                    continue;

                long fromItem, toItem;
                if (!descriptor.TryGetItemId(moved.SrcNode, out fromItem) ||
                    !descriptor.TryGetItemId(moved.DstNode, out toItem))
                    continue;

                // A move to another container in the same file links nothing.
                if (fromItem == toItem)
                    continue;

                Union(parents, fromItem, toItem);
            }
        }

        static void AddGroups(
            List<RefactorGroup> refactorGroups,
            Language language,
            Dictionary<long, long> parents)
        {
            Dictionary<long, List<long>> groups = new Dictionary<long, List<long>>();

            // The keys are copied first because Find rewrites parents while the loop runs.
            foreach (long itemId in new List<long>(parents.Keys))
            {
                long root = Find(parents, itemId);

                List<long> group;
                if (!groups.TryGetValue(root, out group))
                {
                    group = new List<long>();
                    groups.Add(root, group);
                }

                group.Add(itemId);
            }

            foreach (List<long> group in groups.Values)
                refactorGroups.Add(new RefactorGroup(language, group));
        }

        /// <summary>
        /// Example: moves A to B, then C to B. Union(A,B) gives parents {A:A, B:A}. Union(C,B)
        /// finds roots C and A and sets parents[A]=C, so A, B and C share root C and form one
        /// group.
        /// </summary>
        static void Union(Dictionary<long, long> parents, long item1, long item2)
        {
            long root1 = Find(parents, item1);
            long root2 = Find(parents, item2);

            if (root1 != root2)
                parents[root2] = root1;
        }

        static long Find(Dictionary<long, long> parents, long item)
        {
            long parent;
            if (!parents.TryGetValue(item, out parent))
            {
                // An item not yet seen becomes its own root.
                parents.Add(item, item);
                return item;
            }

            if (parent == item)
                return item;

            // Each item on the path is pointed straight at the root, so later lookups are short.
            long root = Find(parents, parent);
            parents[item] = root;
            return root;
        }

        static readonly ILog mLog = LogManager.GetLogger("RefactorGroupConflictsCalculator");
    }
}
