/*
 * Reports whether an offset lies within any comment of a ClangSharp translation unit, checking
 * each comment's extent with both ends included.
 */
namespace Codice.CM.SemanticMerge
{
    internal class CommentsChecker
    {
        internal static bool IsWithinComment(ClangSharp.TranslationUnit translationUnit, int index) {
            foreach (var comment in translationUnit.GetComments())
                if ( index >= comment.Extent.Start.Offset && index <= comment.Extent.End.Offset)
                    return true;
            return false;
        }
    }
}
