/*
 * Widens declaration nodes so that nearby ClangSharp comments become part of them. The constructor
 * indexes the declarations by first line and by last line. Attach skips each comment a node
 * already covers. Otherwise it tries to attach the comment as a trailing comment to a node that
 * ends on the comment's start line, and failing that as a leading comment to a node that starts on
 * the comment's end line. Attaching only moves a node's End or Start offset.
 */
using System;
using System.Collections.Generic;

using ClangSharp;
using Comment = ClangSharp.Comment;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class CommentAttacher
    {
        private IList<Node> mDeclarations;
        /// <summary>
        /// Keys are LocationSpan line numbers. Declarations that share a line go in one list, in
        /// input order.
        /// </summary>
        private Dictionary<int, List<Node>> mDeclarationsByFirstLine;
        private Dictionary<int, List<Node>> mDeclarationsByLastLine;

        internal CommentAttacher(IList<Node> declarations)
        {
            mDeclarations = declarations;
            mDeclarationsByFirstLine = new Dictionary<int, List<Node>>();
            mDeclarationsByLastLine = new Dictionary<int, List<Node>>();
            InitializeDeclarationsByFirstLineCache();
            InitializeDeclarationsByLastLineCache();
        }

        internal void Attach(IList<Comment> commentList)
        {
            foreach (Comment comment in commentList)
            {
                if (IsCommentIncludedInNode(comment))
                    continue;

                bool attached = TryAttachTrailingComment(comment);

                if (!attached)
                    TryAttachLeadingComment(comment);
            }
        }

        void InitializeDeclarationsByFirstLineCache()
        {
            foreach (Node declaration in mDeclarations) {
                int line = declaration.LocationSpan.StartLine;
                List<Node> nodeList = null;
                if (!mDeclarationsByFirstLine.TryGetValue(line, out nodeList)) {
                    nodeList = new List<Node>();
                    mDeclarationsByFirstLine[line] = nodeList;
                }
                nodeList.Add(declaration);
            }
        }

        void InitializeDeclarationsByLastLineCache()
        {
            foreach (Node declaration in mDeclarations) {
                int line = declaration.LocationSpan.EndLine;
                List<Node> nodeList = null;
                if (!mDeclarationsByLastLine.TryGetValue(line, out nodeList)) {
                    nodeList = new List<Node>();
                    mDeclarationsByLastLine[line] = nodeList;
                }
                nodeList.Add(declaration);
            }
        }

        /// <summary>
        /// A comment counts as included when its offsets lie between a declaration's Start and its
        /// end. For container kinds with children, the end is the first child's Start, so only the
        /// container's header area counts. Comments after the first child are not counted as inside
        /// the container.
        /// </summary>
        bool IsCommentIncludedInNode(Comment comment)
        {
            foreach (var declaration in mDeclarations)
            {
                if (comment.Extent.Start.Offset >= declaration.Start)
                {
                    int nodeEnd = declaration.End;
                    if (Tree.ContainerKinds.Contains(declaration.CursorKind) && declaration.Children.Count > 0)
                        nodeEnd = declaration.Children[0].Start;
                    if (comment.Extent.End.Offset <= nodeEnd)
                        return true;
                }
            }
            return false;
        }

        bool TryAttachTrailingComment(Comment comment)
        {
            // GetCommentLocationSpan moves Clang's line to the same numbering as the node spans
            // before the cache lookup.
            int commentLine = GetCommentLocationSpan(comment).StartLine;

            List<Node> nodeList = null;
            if (!mDeclarationsByLastLine.TryGetValue(commentLine, out nodeList))
                return false;

            Node nearestNode = GetNearestNodeToTrailingComment(nodeList, comment);
            if (nearestNode == null)
                return false;

            // Max means End never shrinks, even if the comment lies inside the node.
            nearestNode.End = Math.Max(comment.Extent.End.Offset, nearestNode.End);
            return true;
        }

        /// <summary>
        /// Returns the first node, in list order, whose End passes the comment's start. Failing
        /// that, it returns the node with the largest End. E.g. nodes ending at 40 and 55 with the
        /// comment at 60 give the node ending at 55.
        /// </summary>
        Node GetNearestNodeToTrailingComment(List<Node> nodeList, Comment comment)
        {
            Node nearestNode = null;

            foreach (Node node in nodeList)
            {
                if (node.End > comment.Extent.Start.Offset)
                    return node;

                if (nearestNode == null || node.End > nearestNode.End)
                    nearestNode = node;
            }

            return nearestNode;
        }

        bool TryAttachLeadingComment(Comment comment)
        {
            // A leading comment must end on the line where a declaration starts.
            int commentLine = GetCommentLocationSpan(comment).EndLine;

            List<Node> nodeList = null;
            if (!mDeclarationsByFirstLine.TryGetValue(commentLine, out nodeList))
                return false;

            Node nearestNode = GetNearestNodeToLeadingComment(nodeList, comment);
            if (nearestNode == null)
                return false;

            // Min means Start never moves forward.
            nearestNode.Start = Math.Min(comment.Extent.Start.Offset, nearestNode.Start);
            return true;
        }

        /// <summary>
        /// Among nodes starting at or after the comment's end offset, picks the one with the
        /// smallest Start. Returns null when every node on the line starts before the comment.
        /// </summary>
        Node GetNearestNodeToLeadingComment(List<Node> nodeList, Comment comment)
        {
            Node nearestNode = null;

            foreach (Node node in nodeList)
            {
                if (node.Start >= comment.Extent.End.Offset)
                    if (nearestNode == null || node.Start < nearestNode.Start)
                        nearestNode = node;
            }

            return nearestNode;
        }

        LocationSpan GetCommentLocationSpan(Comment comment)
        {
            // Clang lines and columns are one-based; one is subtracted from each.
            return new LocationSpan(comment.Extent.Start.Line - 1, comment.Extent.Start.Column - 1, comment.Extent.End.Line - 1, comment.Extent.End.Column - 1);
        }
    }
}
