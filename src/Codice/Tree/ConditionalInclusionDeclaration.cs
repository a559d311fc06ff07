namespace Codice.Tree
{
    /// <summary>
    /// An #if/#ifdef/#ifndef ... #endif block turned into a container: the header is the opening
    /// directive, the footer the #endif, and the declarations between them its children.
    /// </summary>
    public class ConditionalInclusionDeclaration : ContainerDeclaration
    {
        public ConditionalInclusionDeclaration(
            string identifier,
            string alias,
            LocationSpan locationSpan,
            string header,
            string footer,
            int startOffset,
            int endOffset) :
            base(
                identifier,
                alias,
                null,
                null,
                null,
                locationSpan,
                header,
                footer,
                startOffset,
                endOffset)
        {
        }
    }
}
