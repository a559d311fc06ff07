namespace XDiffGui.Semantic
{
    /// <summary>
    /// Where a diff icon goes: the text box (left or right) and the zero-based line.
    /// </summary>
    public class DiffIconLocation
    {
        public DiffIconPosition Side { get; private set; }

        public int Line { get; private set; }

        public DiffIconLocation(DiffIconPosition side, int line)
        {
            Side = side;
            Line = line;
        }
    }
}
