using System.Collections.Generic;

namespace XDiffGui.Semantic
{
    /// <summary>
    /// The icons of both text boxes of a semantic diff, at most one per line: what happens to
    /// the declarations starting on the same line is combined in one icon.
    /// </summary>
    public class DiffIcons
    {
        public List<DiffIcon> Left { get; private set; }

        public List<DiffIcon> Right { get; private set; }

        public DiffIcons()
        {
            Left = new List<DiffIcon>();
            Right = new List<DiffIcon>();
        }

        public void Add(DiffIconPosition side, int line, DiffIconType type)
        {
            List<DiffIcon> icons = side == DiffIconPosition.Left ? Left : Right;

            foreach (DiffIcon icon in icons)
            {
                if (icon.IconPosition.Line != line)
                    continue;

                icon.IconType |= type;
                return;
            }

            icons.Add(new DiffIcon(type, side, line));
        }
    }
}
