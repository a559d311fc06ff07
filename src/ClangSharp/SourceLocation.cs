using ClangSharp.Interop;

namespace ClangSharp
{
    /// <summary>
    /// A position in the parsed file: 1-based line and column, 0-based byte offset.
    /// </summary>
    public class SourceLocation
    {
        public int Line { get; }
        public int Column { get; }
        public int Offset { get; }

        internal SourceLocation(CXSourceLocation location)
        {
            CXFile file;
            uint line;
            uint column;
            uint offset;
            location.GetFileLocation(out file, out line, out column, out offset);

            Line = (int)line;
            Column = (int)column;
            Offset = (int)offset;
        }
    }
}
