/*
 * Declares a Declaration subtype with no state or behavior of its own, so other code can tell
 * these nodes apart from sibling kinds only by their runtime type.
 */
using System.Collections.Generic;

namespace Codice.Tree
{
    public class GlobalDeclaration : Declaration
    {
        /// <summary>
        /// This is the only constructor, so callers must always pass start and end offsets; every
        /// argument goes to the base unchanged and in the same order.
        /// </summary>
        public GlobalDeclaration(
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
