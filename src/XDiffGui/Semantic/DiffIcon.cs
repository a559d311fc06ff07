namespace XDiffGui.Semantic
{
    /// <summary>
    /// An icon beside a line of one of the two text boxes of a diff, telling what happened to
    /// the declaration that starts there.
    /// </summary>
    public class DiffIcon
    {
        public DiffIconType IconType { get; set; }

        public DiffIconLocation IconPosition { get; private set; }

        public DiffIcon(DiffIconType iconType, DiffIconPosition side, int line)
        {
            IconType = iconType;
            IconPosition = new DiffIconLocation(side, line);
        }
    }
}
