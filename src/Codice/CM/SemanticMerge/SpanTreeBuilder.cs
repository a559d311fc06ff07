/*
 * Builds a file's semantic tree from parser spans, splitting the content among node headers,
 * footers and texts so none of it is lost. The constructor indexes line starts once. Build makes
 * the root, then AddChildren and BuildNode recurse through the containers. At each level Normalize
 * first drops spans that overlap, run backwards or leave their parent. A node's text starts where
 * its previous sibling ended, while its line and column span keeps the node's own start.
 */
using System;
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Turns the declarations a parser found into the semantic tree of the file. The tree covers
    /// the whole content: the text between two siblings goes with the following one, the text
    /// before the first child stays in the container's header and the text after the last child
    /// in its footer, so writing the tree back gives the content again.
    /// </summary>
    internal class SpanTreeBuilder
    {
        internal SpanTreeBuilder(string content)
        {
            mContent = content ?? string.Empty;
            // Line-start offsets, computed once and used by every GetLocationSpan call.
            mLineStarts = GetLineStarts(mContent);
        }

        internal TreeNode Build(string fileName, List<SpanNode> declarations, List<Error> errors)
        {
            FileDeclaration fileDeclaration = new FileDeclaration(
                fileName,
                mContent,
                GetLocationSpan(0, mContent.Length),
                errors);

            TreeNode root = new TreeNode(fileDeclaration);
            List<SpanNode> children = Normalize(declarations, 0, mContent.Length);

            // Without top-level children the whole content is header and the footer is empty. The
            // root's own text is only header plus footer; the children's text stays in their
            // nodes.
            fileDeclaration.Header = children.Count == 0 ?
                mContent :
                mContent.Substring(0, children[0].Start);
            fileDeclaration.Footer = children.Count == 0 ?
                string.Empty :
                mContent.Substring(children[children.Count - 1].End);
            fileDeclaration.Text = fileDeclaration.Header + fileDeclaration.Footer;

            AddChildren(root, children);
            return root;
        }

        void AddChildren(TreeNode parent, List<SpanNode> children)
        {
            // -1 marks the first child, which starts at its own Start because the text before it
            // is already in the parent's header. Each later child starts at its previous sibling's
            // End: with siblings [10,20) and [25,40), the second covers 20..40, so the gap 20..25
            // goes with it.
            int previousEnd = -1;

            foreach (SpanNode child in children)
            {
                int start = previousEnd == -1 ? child.Start : previousEnd;
                parent.AddChild(BuildNode(child, start));
                previousEnd = child.End;
            }
        }

        TreeNode BuildNode(SpanNode node, int start)
        {
            // Only containers keep children; a non-container's Children list is ignored.
            List<SpanNode> children = node.IsContainer ?
                Normalize(node.Children, node.Start, node.End) :
                new List<SpanNode>();

            // Uses the span's own Start, not the widened start, so line and column leave out the
            // gap text the node carries.
            LocationSpan span = GetLocationSpan(node.Start, node.End);
            Declaration declaration;

            // A container wins over the directive and body flags, and a directive wins over a
            // body.
            if (node.IsContainer)
            {
                // For a container [0,50) with children [10,20) and [22,45), the header is 0..10,
                // the children cover 10..20 and 20..45, and the footer is 45..50. Without children
                // the whole text is header.
                string header = children.Count == 0 ?
                    Substring(start, node.End) :
                    Substring(start, children[0].Start);
                string footer = children.Count == 0 ?
                    string.Empty :
                    Substring(children[children.Count - 1].End, node.End);

                declaration = new ContainerDeclaration(
                    node.Identifier, node.Kind, null, null, null,
                    span, header, footer, start, node.End);
            }
            else if (node.IsPreprocessorDirective)
            {
                declaration = new PreprocessorDirectiveDeclaration(
                    node.Identifier, node.Kind, null, null, null,
                    span, Substring(start, node.End), start, node.End);
            }
            else if (node.Body != null)
            {
                declaration = new BodyDeclaration(
                    node.Identifier, node.Kind, null, null, null,
                    span, Substring(start, node.End), node.Body, start, node.End);
            }
            else
            {
                declaration = new Declaration(
                    node.Identifier, node.Kind, null, null, null,
                    span, Substring(start, node.End), start, node.End);
            }

            if (!node.IsPreprocessorDirective)
                declaration.Kind = node.Kind;

            TreeNode result = new TreeNode(declaration);
            AddChildren(result, children);
            return result;
        }

        /// <summary>
        /// Keeps the children inside their parent's span, sorted and not overlapping.
        /// </summary>
        static List<SpanNode> Normalize(List<SpanNode> nodes, int start, int end)
        {
            List<SpanNode> result = new List<SpanNode>();
            if (nodes == null)
                return result;

            List<SpanNode> sorted = new List<SpanNode>(nodes);
            sorted.Sort((a, b) => a.Start.CompareTo(b.Start));

            int previousEnd = start;
            foreach (SpanNode node in sorted)
            {
                // Spans are kept greedily in start order. A span is kept only if it starts at or
                // after the last kept end (the parent's start at first), ends within the parent
                // and does not run backwards. With parent [0,100) and spans [10,40), [30,60),
                // [50,70), only [30,60) is dropped.
                if (node.Start < previousEnd || node.End > end || node.End < node.Start)
                    continue;

                result.Add(node);
                previousEnd = node.End;
            }

            return result;
        }

        string Substring(int start, int end)
        {
            // Empty or inverted ranges give an empty string instead of throwing.
            if (end <= start)
                return string.Empty;

            return mContent.Substring(start, end - start);
        }

        LocationSpan GetLocationSpan(int start, int end)
        {
            // End is exclusive, so the last character is end - 1; Max keeps an empty span such as
            // [5,5) at offset 5.
            int last = Math.Max(start, end - 1);

            int startLine = GetLine(start);
            int endLine = GetLine(last);

            return new LocationSpan(
                startLine, start - mLineStarts[startLine],
                endLine, last - mLineStarts[endLine]);
        }

        int GetLine(int offset)
        {
            int index = mLineStarts.BinarySearch(offset);
            return index >= 0 ? index : ~index - 1;
        }

        static List<int> GetLineStarts(string content)
        {
            List<int> result = new List<int>();
            result.Add(0);

            for (int i = 0; i < content.Length; i++)
            {
                // Only '\n' breaks lines: a \r\n pair counts once and a lone '\r' not at all.
                if (content[i] == '\n')
                    result.Add(i + 1);
            }

            return result;
        }

        readonly string mContent;
        readonly List<int> mLineStarts;
    }
}
