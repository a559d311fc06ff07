using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Which declarations can be taken as renamed or moved: a file, a using or a preprocessor
    /// line has no identity of its own to follow.
    /// </summary>
    internal static class MovedCandidateChecker
    {
        internal static bool CanBeRenamed(TreeNode node)
        {
            return IsMovable(node.Declaration);
        }

        internal static bool CanBeMoved(TreeNode deleted, TreeNode added)
        {
            if (!IsMovable(deleted.Declaration) || !IsMovable(added.Declaration))
                return false;

            return DeclarationComparer.EqualsType(deleted.Declaration, added.Declaration);
        }

        static bool IsMovable(Declaration declaration)
        {
            return !(declaration is FileDeclaration)
                && !(declaration is UsingDeclaration)
                && !(declaration is PreprocessorDirectiveDeclaration);
        }
    }
}
