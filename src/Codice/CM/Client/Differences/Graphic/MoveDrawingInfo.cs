namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Blocks moved from the left to the right file: Regions marks where each block is on both
    /// sides, DiffRegions and InsideLineRegions what changed inside it on the way.
    /// </summary>
    public class MoveDrawingInfo
    {
        public DiffRegions Regions { get; private set; }
        public DiffRegions DiffRegions { get; private set; }
        public DiffInsideLineRegions InsideLineRegions { get; private set; }

        public MoveDrawingInfo()
        {
            Regions = new DiffRegions();
            DiffRegions = new DiffRegions();
            InsideLineRegions = new DiffInsideLineRegions();
        }
    }
}
