namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// What an editor pair needs to paint a diff. DiffIcons and DiffIconsData are only set for
    /// a semantic diff, MoveInfo only for a text diff.
    /// </summary>
    public class DiffDrawingInfo
    {
        public DiffRegions DiffRegions { get; set; }
        public DiffInsideLineRegions InsideLineRegions { get; set; }
        public VirtualLinesMapping Mapping { get; set; }
        public MoveDrawingInfo MoveInfo { get; set; }
        public object DiffIcons { get; set; }
        public XDiffGui.Semantic.DiffIconsData DiffIconsData { get; set; }

        public DiffDrawingInfo()
        {
            DiffRegions = new DiffRegions();
            InsideLineRegions = new DiffInsideLineRegions();
            Mapping = new VirtualLinesMapping();
            MoveInfo = new MoveDrawingInfo();
        }
    }
}
