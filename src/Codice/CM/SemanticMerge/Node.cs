using System.Collections.Generic;

using Codice.Tree;

using ClangSharp.Interop;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// A declaration as libclang gives it, before it becomes a tree node. Start and End are
    /// offsets in the file (End exclusive); CommentAttacher widens them over nearby comments.
    /// </summary>
    internal class Node
    {
        internal CXCursorKind CursorKind;
        internal string Identifier;
        internal int Start;
        internal int End;
        internal LocationSpan LocationSpan;
        internal List<Node> Children = new List<Node>();
    }
}
