/*
 * Compares two tree nodes in three ways: EqualsNode checks the whole subtree, Modifies checks only
 * the node's own text through TextComparer after an optional formatter, and Renames checks only
 * the identifier.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class TreeNodeComparer
    {
        /// <summary>
        /// Same kind, same identifier, same text and the same children in the same order.
        /// </summary>
        internal static bool EqualsNode(TreeNode srcNode, TreeNode dstNode)
        {
            if (!DeclarationComparer.EqualsType(srcNode.Declaration, dstNode.Declaration))
                return false;

            if (srcNode.Declaration.Identifier != dstNode.Declaration.Identifier)
                return false;

            if (srcNode.Declaration.Text != dstNode.Declaration.Text)
                return false;

            // A node whose HasChildren is false counts as having none.
            int srcCount = srcNode.HasChildren ? srcNode.Children.Count : 0;
            int dstCount = dstNode.HasChildren ? dstNode.Children.Count : 0;

            if (srcCount != dstCount)
                return false;

            // Order matters: the same children in swapped order are not equal.
            for (int i = 0; i < srcCount; i++)
            {
                if (!EqualsNode(srcNode.Children[i], dstNode.Children[i]))
                    return false;
            }

            return true;
        }

        internal static bool Modifies(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            return Modifies(srcNode, dstNode, textSettings, formatter, CompareOptions.None);
        }

        /// <summary>
        /// A declaration is modified when its own text (the header and footer for a container)
        /// differs beyond what the settings and the extra options leave aside.
        /// </summary>
        internal static bool Modifies(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter,
            CompareOptions extraOptions)
        {
            // With null settings only the extra options apply, so spacing and line endings then
            // count as changes.
            CompareOptions options = extraOptions;
            if (textSettings != null)
                options |= textSettings.GetCompareOptions();

            string srcText = GetComparableText(srcNode.Declaration, formatter);
            string dstText = GetComparableText(dstNode.Declaration, formatter);

            return !TextComparer.StandardCompare(srcText, dstText, options);
        }

        internal static bool Renames(TreeNode srcNode, TreeNode dstNode)
        {
            return srcNode.Declaration.Identifier != dstNode.Declaration.Identifier;
        }

        static string GetComparableText(Declaration declaration, IFormatter formatter)
        {
            // Without a formatter the raw Text is compared.
            if (formatter == null)
                return declaration.Text;

            return formatter.Format(declaration, declaration.Text);
        }
    }
}
