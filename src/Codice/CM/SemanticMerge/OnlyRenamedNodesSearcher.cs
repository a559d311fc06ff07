/*
 * Finds source nodes whose body text reappears, ignoring empty lines, in a destination node of the
 * same declaration type under another identifier, and records such pairs as renames. The
 * destination node takes the source Id. A Modified entry is added when TreeNodeComparer.Modifies
 * reports a change, and a Renamed move when a source parent is known. Matched nodes are removed
 * from the source copy and the destination cache for the following steps.
 */
using System.Collections.Generic;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class OnlyRenamedNodesSearcher
    {
        private ManualMatches mManualMatches;

        private TreeNode mSrcNode;
        private TreeNode mDstNode;

        private IList<TreeNode> mSrcNodes;
        private NameNodesCache mDstNodes;

        private IList<TreeNode> mSrcRenamedNodes;

        private DifferenceNodesCache mDiffCache;

        internal OnlyRenamedNodesSearcher(
            ManualMatches manualMatches,
            DifferenceNodesCache diffCache)
        {
            mManualMatches = manualMatches;
            mDiffCache = diffCache;
        }

        internal void FindRenamedNodes(
            IList<TreeNode> srcNodes,
            NameNodesCache dstNodes,
            TreeNode srcParentNode,
            TreeNode dstParentNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mSrcNode = srcParentNode;
            mDstNode = dstParentNode;
            mSrcNodes = new List<TreeNode>(srcNodes);
            mDstNodes = dstNodes;

            // An empty cache leaves every source node unmatched.
            if (!dstNodes.HasNodes())
                return;

            foreach (TreeNode srcNode in mSrcNodes)
            {
                TreeNode dstNode = GetDstRenamedNode(srcNode);

                if (dstNode == null)
                    continue;

                dstNode.Declaration.Id = srcNode.Declaration.Id;

                AddRenamedNode(srcNode);
                SaveRenamedNodeDifferences(
                    srcNode, dstNode, textSettings, formatter);
                RemoveFromDstNodes(dstNode);
            }

            if (mSrcRenamedNodes == null)
                return;

            RemoveRenamedNodesFromSrcNodes();
        }

        internal IList<TreeNode> GetRemainingSrcNodes()
        {
            return mSrcNodes;
        }

        internal NameNodesCache GetRemainingDstNodes()
        {
            return mDstNodes;
        }

        /// <summary>
        /// Scans every destination node, not only those with the same name. A candidate with the
        /// same type, body and identifier means the node was not renamed, so the search returns
        /// null. Otherwise the last qualifying candidate wins. Example: source Foo with body X, and
        /// destination Bar and Baz both with body X, yields Baz. If a destination Foo with body X
        /// is also present, the result is null.
        /// </summary>
        TreeNode GetDstRenamedNode(TreeNode srcNode)
        {
            if (!MovedCandidateChecker.CanBeRenamed(srcNode))
                return null;

            // Nodes without an identifier are never treated as renamed.
            if (string.IsNullOrEmpty(srcNode.Declaration.Identifier))
                return null;

            TreeNode dstNode = null;

            foreach (TreeNode candidateNode in mDstNodes.GetNodes())
            {
                if (mManualMatches.IsManualUnmatchedNode(srcNode, candidateNode))
                    continue;

                if (!DeclarationComparer.EqualsType(
                        srcNode.Declaration,
                        candidateNode.Declaration))
                    continue;

                if (!HasSameContent(srcNode, candidateNode))
                    continue;

                if (srcNode.Declaration.Identifier ==
                    candidateNode.Declaration.Identifier)
                    return null;

                dstNode = candidateNode;
            }

            return dstNode;
        }

        /// <summary>
        /// Only declarations with a body qualify, and an empty body on either side counts as no
        /// match, so two empty bodies never pair up. The destination cast has no type check of its
        /// own. It is reached only after EqualsType has accepted the pair.
        /// </summary>
        bool HasSameContent(TreeNode srcNode, TreeNode dstNode)
        {
            if (!(srcNode.Declaration is IBodyDeclaration))
                return false;

            string src = ((IBodyDeclaration) srcNode.Declaration).Body;

            if (string.IsNullOrEmpty(src))
                return false;

            string dst = ((IBodyDeclaration) dstNode.Declaration).Body;

            if (string.IsNullOrEmpty(dst))
                return false;

            return TextComparer.StandardCompare(src, dst,
                CompareOptions.IgnoreEmptyLines);
        }

        void SaveRenamedNodeDifferences(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // Without a destination parent, the parent is looked up among the added nodes and kept
            // in mDstNode for the rest of the call.
            if (mDstNode == null)
                mDstNode = mDiffCache.GetAddedParentNode(dstNode);

            if (TreeNodeComparer.Modifies(srcNode, dstNode, textSettings, formatter))
            {
                mDiffCache.AddModified(dstNode, mDstNode, srcNode);
            }

            // With no source parent the rename is not recorded as a move, though a Modified entry
            // may already have been added above.
            if (mSrcNode == null)
                return;

            mDiffCache.AddMoved(
                MovedType.Renamed,
                dstNode,
                mDstNode,
                srcNode,
                mSrcNode);
        }

        void AddRenamedNode(TreeNode srcNode)
        {
            if (mSrcRenamedNodes == null)
                mSrcRenamedNodes = new List<TreeNode>();

            mSrcRenamedNodes.Add(srcNode);
        }

        void RemoveFromDstNodes(TreeNode dstNode)
        {
            mDstNodes.Remove(dstNode);
        }

        void RemoveRenamedNodesFromSrcNodes()
        {
            foreach (TreeNode srcNode in mSrcRenamedNodes)
            {
                mSrcNodes.Remove(srcNode);
            }
        }
    }
}
