/*
 * A declaration that keeps the code of its body apart from its full text; every other value goes
 * unchanged to the Declaration constructor.
 */
using System.Collections.Generic;

namespace Codice.Tree
{
    /// <summary>
    /// A declaration with a body of code (a method, a constructor, an accessor...).
    /// </summary>
    public class BodyDeclaration : Declaration, IBodyDeclaration
    {
        public string Body { get; private set; }

        public BodyDeclaration(
            string identifier,
            string alias,
            List<AttributeDeclaration> attributes,
            List<string> leadingComments,
            List<string> trailingComments,
            LocationSpan locationSpan,
            string text,
            string body,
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
            // Stored as given; the base constructor receives only text, so the body is reached
            // through this property alone.
            Body = body;
        }
    }
}
