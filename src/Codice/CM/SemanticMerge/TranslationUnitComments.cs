using System.Collections.Generic;

using ClangSharp;
using ClangSharp.Interop;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// The comments of a parsed file, in source order: libclang keeps them as tokens, not in
    /// the syntax tree. Beside its callers, so their code finds the extension.
    /// </summary>
    public static class TranslationUnitComments
    {
        public static List<Comment> GetComments(this TranslationUnit translationUnit)
        {
            CXTranslationUnit handle = translationUnit.Handle;
            List<Comment> result = new List<Comment>();

            System.Span<CXToken> tokens = handle.Tokenize(handle.Cursor.Extent);

            try
            {
                foreach (CXToken token in tokens)
                {
                    if (token.Kind != CXTokenKind.CXToken_Comment)
                        continue;

                    Comment comment = new Comment();
                    comment.Spelling = token.GetSpelling(handle).ToString();
                    comment.Extent = new SourceRange(token.GetExtent(handle));
                    comment.Location = new SourceLocation(token.GetLocation(handle));
                    result.Add(comment);
                }
            }
            finally
            {
                handle.DisposeTokens(tokens);
            }

            return result;
        }
    }
}
