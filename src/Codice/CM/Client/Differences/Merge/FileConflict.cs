using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Merge
{
    /// <summary>
    /// A region of the base file that a contributor changed: base lines StartPosition to
    /// EndPosition (1-based, both included; EndPosition is StartPosition - 1 for lines only
    /// inserted). Each side's block holds its version of the region.
    /// </summary>
    public class FileConflict
    {
        public FileConflictTypes Type;
        public int StartPosition;
        public int EndPosition;

        public List<DifferencesBlock> SrcDifferencesBlocks = new List<DifferencesBlock>();
        public List<DifferencesBlock> DstDifferencesBlocks = new List<DifferencesBlock>();

        public List<LineOriginTypes> LinesOrigins = new List<LineOriginTypes>();

        /// <summary>
        /// Number of base lines before the conflict.
        /// </summary>
        public int GetConflictPreviousPosition()
        {
            return StartPosition - 1;
        }
    }
}
