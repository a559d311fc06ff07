/*
 * Colored line runs for each editor: Left gets the base side and Right the compare side of each
 * block.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class DiffRegions
    {
        public List<ColorTextRegion> Left { get; private set; }
        public List<ColorTextRegion> Right { get; private set; }

        public DiffRegions()
        {
            Left = new List<ColorTextRegion>();
            Right = new List<ColorTextRegion>();
        }
    }
}
