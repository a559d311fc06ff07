using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Aligns both editors line by line: entry i of each list is the 0-based line shown on that
    /// side at virtual line i, or -1 for a blank line padding the other side's extra lines.
    /// </summary>
    public class VirtualLinesMapping
    {
        public List<int> Left { get; private set; }
        public List<int> Right { get; private set; }

        public VirtualLinesMapping()
        {
            Left = new List<int>();
            Right = new List<int>();
        }
    }
}
