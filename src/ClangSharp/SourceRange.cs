using ClangSharp.Interop;

namespace ClangSharp
{
    /// <summary>
    /// The span of a token or cursor; End is the position right after its last character.
    /// </summary>
    public class SourceRange
    {
        public SourceLocation Start { get; }
        public SourceLocation End { get; }

        internal SourceRange(CXSourceRange range)
        {
            Start = new SourceLocation(range.Start);
            End = new SourceLocation(range.End);
        }
    }
}
