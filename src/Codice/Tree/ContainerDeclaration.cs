using System.Collections.Generic;

namespace Codice.Tree
{
    /// <summary>
    /// A declaration that holds others (a namespace, a type, a conditional block). Its own text is
    /// split in the header (up to the first child) and the footer (after the last child); the
    /// children are compared one by one as nodes of their own.
    /// </summary>
    public class ContainerDeclaration : Declaration
    {
        public string Header { get; set; }

        public string Footer { get; set; }

        public ContainerDeclaration(
            string identifier,
            string alias,
            List<AttributeDeclaration> attributes,
            List<string> leadingComments,
            List<string> trailingComments,
            LocationSpan locationSpan,
            string header,
            string footer,
            int startOffset,
            int endOffset) :
            base(
                identifier,
                alias,
                attributes,
                leadingComments,
                trailingComments,
                locationSpan,
                (header ?? string.Empty) + (footer ?? string.Empty),
                startOffset,
                endOffset)
        {
            Header = header ?? string.Empty;
            Footer = footer ?? string.Empty;
        }
    }
}
