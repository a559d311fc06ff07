/*
 * Gives preprocessor directive lines a declaration type of their own without adding any members;
 * because the base constructor sets Kind from the runtime type, every instance gets the Kind
 * "PreprocessorDirectiveDeclaration" and a fresh Id.
 */
using System.Collections.Generic;

namespace Codice.Tree
{
    /// <summary>
    /// A preprocessor directive line (#if, #define, #endif...); its Alias is the directive name.
    /// </summary>
    public class PreprocessorDirectiveDeclaration : Declaration
    {
        /// <summary>
        /// This is the only constructor, so callers that have no offsets must pass -1 for both
        /// themselves.
        /// </summary>
        public PreprocessorDirectiveDeclaration(
            string identifier,
            string alias,
            List<AttributeDeclaration> attributes,
            List<string> leadingComments,
            List<string> trailingComments,
            LocationSpan locationSpan,
            string text,
            int startOffset,
            int endOffset) :
            base(
                identifier,
                alias,
                attributes,
                leadingComments,
                trailingComments,
                locationSpan,
                text,
                startOffset,
                endOffset)
        {
        }
    }
}
