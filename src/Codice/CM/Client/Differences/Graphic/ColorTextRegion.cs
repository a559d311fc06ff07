namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// A run of lines of one editor, 0-based and both ends included. An empty run (EndLine one
    /// less than InitialLine) marks the gap where the other side's lines were added or removed.
    /// </summary>
    public class ColorTextRegion
    {
        public int InitialLine { get; private set; }
        public int EndLine { get; private set; }
        public ArgbColor Color { get; private set; }
        public ArgbColor BorderColor { get; private set; }

        public ColorTextRegion(int initialLine, int endLine, ArgbColor color, ArgbColor borderColor)
        {
            InitialLine = initialLine;
            EndLine = endLine;
            Color = color;
            BorderColor = borderColor;
        }
    }
}
