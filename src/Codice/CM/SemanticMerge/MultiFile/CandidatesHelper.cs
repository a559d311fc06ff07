/*
 * Gives the candidate calculators the steps they share for one file: its language from the path's
 * extension, its item id, its base and side revisions, and the declarations a side deleted or
 * added against the base. GetRevisions feeds GetChangedDeclarations. That method parses both
 * revisions through the shared ContributorTreeNodes cache, diffs them, and flattens each deleted
 * or added subtree into a list that includes nested declarations.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Tree;

using PlasticGui.WorkspaceWindow.Merge.MultiFile;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// What the candidate calculators share: the language of a file, its revisions on each
    /// side, and the declarations one side deleted or added, the nested ones included.
    /// </summary>
    internal static class CandidatesHelper
    {
        internal static Language GetLanguage(string path, out string extension)
        {
            // The null guard keeps a null path away from GetExtension, so the language lookup
            // still runs.
            extension = Path.GetExtension(path ?? string.Empty);
            return LanguageGetter.GetLanguage(extension);
        }

        internal static long GetItemId(Difference difference)
        {
            return Convert.ToInt64(difference.ItemId);
        }

        internal static bool IsTextFile(Difference difference)
        {
            return difference != null && difference.RevInfo != null &&
                difference.RevInfo.Type == EnumRevisionType.enTextFile;
        }

        /// <summary>
        /// A deleted side has no revision; the base is the revision both changed from.
        /// </summary>
        internal static void GetRevisions(
            MergeConflict conflict,
            out RevisionInfo baseRev,
            out RevisionInfo srcRev,
            out RevisionInfo dstRev)
        {
            Difference src = conflict.SrcDiff;
            Difference dst = conflict.DstDiff;

            srcRev = GetSideRevision(src);
            dstRev = GetSideRevision(dst);

            // A FileConflict carries its own base; the other conflict kinds fall back to the
            // differences below.
            FileConflict fileConflict = conflict as FileConflict;
            baseRev = fileConflict != null ? fileConflict.Base : null;

            // Example: dst deleted the file and src changed it. Then dstRev is null and srcRev is
            // the changed revision. The base comes from src's Base or, failing that, from dst's
            // RevInfo, the revision that was deleted.
            if (baseRev == null)
                baseRev = GetBaseRevision(src) ?? GetBaseRevision(dst);
        }

        internal static RevisionInfo GetSideRevision(Difference difference)
        {
            // A null result means this side holds no file; GetTree parses it as an empty file.
            if (difference == null || difference.Status == Difference.DiffNodeStatus.Deleted)
                return null;

            return difference.RevInfo;
        }

        static RevisionInfo GetBaseRevision(Difference difference)
        {
            if (difference == null)
                return null;

            // A deleted difference points at the revision it removed, which is the base the other
            // side changed from.
            if (difference.Status == Difference.DiffNodeStatus.Deleted)
                return difference.RevInfo;

            return difference.Base;
        }

        /// <summary>
        /// Diffs the base tree with a side's and gives the deleted and added declarations with
        /// all they contain. False when a tree doesn't parse.
        /// </summary>
        internal static bool GetChangedDeclarations(
            RevisionInfo baseRev,
            RevisionInfo sideRev,
            LanguageInfo languageInfo,
            TextComparer.Settings settings,
            ContributorTreeNodes contributorTreeNodes,
            IGetRevisionContent getRevisionContent,
            out List<TreeNode> deleted,
            out List<TreeNode> added)
        {
            deleted = new List<TreeNode>();
            added = new List<TreeNode>();

            TreeNode baseTree = contributorTreeNodes.GetTree(
                baseRev, languageInfo, getRevisionContent);
            TreeNode sideTree = contributorTreeNodes.GetTree(
                sideRev, languageInfo, getRevisionContent);

            // A side with no revision still gives a tree (an empty file), so null here only means
            // a parse failure, and the file then reports nothing. With an empty side tree, every
            // base declaration shows as deleted.
            if (baseTree == null || sideTree == null)
                return false;

            DifferenceNodesCache diff = DifferencesCalculator.Calculate(
                baseTree, sideTree, settings, null, null);

            foreach (TreeNode node in diff.GetDeleted())
                AddWithDescendants(deleted, node);

            foreach (TreeNode node in diff.GetAdded())
                AddWithDescendants(added, node);

            return true;
        }

        internal static void AddWithDescendants(List<TreeNode> nodes, TreeNode node)
        {
            // The file node is not a declaration that can move, so only its children are kept.
            // Every other node goes in before its children: a deleted class C with method M gives
            // C, then M.
            if (node.Declaration is FileDeclaration)
            {
                foreach (TreeNode child in node.Children)
                    AddWithDescendants(nodes, child);
                return;
            }

            nodes.Add(node);

            foreach (TreeNode child in node.Children)
                AddWithDescendants(nodes, child);
        }

        internal static T GetOrAdd<T>(Dictionary<Language, T> dictionary, Language language)
            where T : new()
        {
            T result;
            // Creates the language's bucket on first use, so callers can add to it without
            // checking.
            if (!dictionary.TryGetValue(language, out result))
            {
                result = new T();
                dictionary.Add(language, result);
            }

            return result;
        }
    }
}
