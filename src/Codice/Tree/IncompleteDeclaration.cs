/*
 * Adds a Declaration subtype with no fields or methods. Both constructors forward their arguments,
 * in order, to the Declaration base, so every stored value and behavior comes from there.
 */
using System.Collections.Generic;

namespace Codice.Tree
{
    public class IncompleteDeclaration : Declaration
    {
        /// <summary>
        /// Use this overload when no start and end offsets are at hand; the base constructor that
        /// takes only text and a location span decides what the offsets become.
        /// </summary>
        public IncompleteDeclaration(
            string identifier,
            string alias,
            List<AttributeDeclaration> attributes,
            List<string> leadingComments,
            List<string> trailingComments,
            LocationSpan locationSpan,
            string text) :
            base(
                identifier,
                alias,
                attributes,
                leadingComments,
                trailingComments,
                locationSpan,
                text)
        {
        }

        /// <summary>
        /// Same as the overload above, plus the start and end offsets, which go straight to the
        /// base constructor that accepts them.
        /// </summary>
        public IncompleteDeclaration(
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
