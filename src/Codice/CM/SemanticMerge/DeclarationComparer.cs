using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class DeclarationComparer
    {
        /// <summary>
        /// Declarations of different classes or kinds (a method and a field) are never matched.
        /// </summary>
        internal static bool EqualsType(Declaration decl1, Declaration decl2)
        {
            if (decl1 == null || decl2 == null)
                return false;

            return decl1.GetType() == decl2.GetType() && decl1.Kind == decl2.Kind;
        }
    }
}
