/*
 * Groups a tree's children into conditional-inclusion containers. Walking the children from last
 * to first, it pairs each #endif with its #if, #ifdef or #ifndef by depth. The header node gets a
 * ConditionalInclusionDeclaration spanning header to footer, and the nodes between them move under
 * it. Those nodes and the footer are then removed from the parent. It recurses into nodes met at
 * depth zero.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class ConditionalDirectiveConverter
    {
        private const string CONDITIONAL_INCLUSION_ALIAS = "conditional inclusion: ";

        internal void ConvertToContainerDeclaration(TreeNode root)
        {
            if (!root.HasChildren)
                return;

            // Index of the outermost #endif at the current depth: the one that raised counter from
            // 0 to 1.
            int currentDirectiveFooter = -1;
            int counter = 0;

            // Walking backward means that removing entries after i does not shift the indexes
            // still to visit.
            for (int i = root.Children.Count - 1; i >= 0; i--)
            {
                TreeNode node = root.Children[i];
                if (IsConditionalDirectiveFooter(node.Declaration))
                {
                    counter++;
                    currentDirectiveFooter = counter == 1 ? i : currentDirectiveFooter;
                }
                else
                {
                    if (IsConditionalDirectiveHeader(node.Declaration))
                    {
                        counter--;
                        // An inner header only closes one level; only the header that balances the
                        // outermost footer builds a container. For children [#if A, x, #ifdef B,
                        // y, #endif, #endif], counter is 1 at 5 and 2 at 4. It drops to 1 at 2 and
                        // to 0 at 0. Index 0 then takes indexes 1 to 4 as children, and indexes 1
                        // to 5 are removed.
                        if (counter != 0)
                            continue;
                        ConditionalInclusionDeclaration declaration = GetConditionalDeclaration(node.Declaration, root.Children[currentDirectiveFooter].Declaration);
                        List<TreeNode> trees = root.Children.GetRange(i + 1, currentDirectiveFooter - i - 1);
                        root.Children[i].SetDeclaration(declaration);
                        root.Children[i].AddChildren(trees);
                        root.Children.RemoveRange(i + 1, currentDirectiveFooter - i);
                    }
                    // Covers plain nodes at depth zero and each new container, so nested pairs
                    // moved into a container are grouped by the recursive call.
                    if (counter == 0)
                        ConvertToContainerDeclaration(node);
                }
            }
        }

        /// <summary>
        /// The span runs from the header's start to the footer's end. Identifier, text and start
        /// offset come from the header; the end offset comes from the footer; the header's alias
        /// gets a prefix.
        /// </summary>
        ConditionalInclusionDeclaration GetConditionalDeclaration(Declaration headerDeclaration, Declaration footerDeclaration)
        {
            LocationSpan resultLocationSpan = new LocationSpan(
                headerDeclaration.LocationSpan.StartLine,
                headerDeclaration.LocationSpan.StartColumn,
                footerDeclaration.LocationSpan.EndLine,
                footerDeclaration.LocationSpan.EndColumn);

            return new ConditionalInclusionDeclaration(
                headerDeclaration.Identifier,
                CONDITIONAL_INCLUSION_ALIAS + headerDeclaration.Alias,
                resultLocationSpan,
                headerDeclaration.Text,
                footerDeclaration.Text,
                headerDeclaration.StartOffset,
                footerDeclaration.EndOffset);
        }

        /// <summary>
        /// #else and #elif are neither headers nor footers, so they remain plain children inside
        /// the container.
        /// </summary>
        bool IsConditionalDirectiveHeader(Declaration declaration)
        {
            if (!(declaration is PreprocessorDirectiveDeclaration))
                return false;

            return declaration.Alias == "if" || declaration.Alias == "ifdef" || declaration.Alias == "ifndef";
        }

        bool IsConditionalDirectiveFooter(Declaration declaration)
        {
            if (!(declaration is PreprocessorDirectiveDeclaration))
                return false;

            return declaration.Alias == "endif";
        }
    }
}
