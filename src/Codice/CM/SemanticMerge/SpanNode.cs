using System.Collections.Generic;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// A declaration as a parser finds it, before it becomes a tree node: its kind, its name and
    /// its place in the content (start inclusive, end exclusive). A container's children lie
    /// inside its span, in order.
    /// </summary>
    internal class SpanNode
    {
        internal string Kind;
        internal string Identifier;
        internal int Start;
        internal int End;
        internal bool IsContainer;
        internal bool IsPreprocessorDirective;
        internal string Body;
        internal List<SpanNode> Children = new List<SpanNode>();
    }
}
