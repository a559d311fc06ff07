/*
 * Keeps, for each editor, the changed character runs of each line in a dictionary, so only lines
 * with changes have an entry.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Per editor, the changed character runs keyed by 0-based line.
    /// </summary>
    public class DiffInsideLineRegions
    {
        public Dictionary<int, List<ColorInsideLineTextRegion>> Left { get; private set; }
        public Dictionary<int, List<ColorInsideLineTextRegion>> Right { get; private set; }

        public DiffInsideLineRegions()
        {
            Left = new Dictionary<int, List<ColorInsideLineTextRegion>>();
            Right = new Dictionary<int, List<ColorInsideLineTextRegion>>();
        }

        /// <summary>
        /// Appends the run to the line's list, creating the list on the line's first run; a line
        /// can gather several runs, kept in the order they were added.
        /// </summary>
        internal static void Add(
            Dictionary<int, List<ColorInsideLineTextRegion>> regions,
            int line,
            ColorInsideLineTextRegion region)
        {
            List<ColorInsideLineTextRegion> lineRegions;
            if (!regions.TryGetValue(line, out lineRegions))
            {
                lineRegions = new List<ColorInsideLineTextRegion>();
                regions.Add(line, lineRegions);
            }

            lineRegions.Add(region);
        }
    }
}
