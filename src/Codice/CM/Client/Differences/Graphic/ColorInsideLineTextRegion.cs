namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// A changed run of characters inside one line: 0-based columns, EndColumn excluded.
    /// </summary>
    public class ColorInsideLineTextRegion
    {
        public int InitialColumn { get; private set; }
        public int EndColumn { get; private set; }
        public ArgbColor Color { get; private set; }

        public ColorInsideLineTextRegion(int initialColumn, int endColumn, ArgbColor color)
        {
            InitialColumn = initialColumn;
            EndColumn = endColumn;
            Color = color;
        }
    }
}
