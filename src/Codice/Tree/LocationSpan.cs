namespace Codice.Tree
{
    /// <summary>
    /// Zero-based lines and columns of a declaration in its file, both ends inclusive.
    /// </summary>
    public class LocationSpan
    {
        public static LocationSpan Default
        {
            get { return new LocationSpan(0, 0, 0, 0); }
        }

        public int StartLine { get; private set; }
        public int StartColumn { get; private set; }
        public int EndLine { get; private set; }
        public int EndColumn { get; private set; }

        public LocationSpan(int startLine, int startColumn, int endLine, int endColumn)
        {
            StartLine = startLine;
            StartColumn = startColumn;
            EndLine = endLine;
            EndColumn = endColumn;
        }

        /// <summary>
        /// Moves the span up by the given number of lines, as when a line the parser needed is
        /// taken out of the file again.
        /// </summary>
        public void SubstractLine(int lines)
        {
            StartLine -= lines;
            EndLine -= lines;
        }

        public override string ToString()
        {
            return string.Format("({0},{1})-({2},{3})",
                StartLine, StartColumn, EndLine, EndColumn);
        }
    }
}
