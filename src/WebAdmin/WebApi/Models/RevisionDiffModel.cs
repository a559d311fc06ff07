/*
 * Defines the JSON shapes for a diff between two revisions of one file. They hold the path and
 * comment and the source and destination revision metadata. A TextDiffModel holds drawing regions,
 * a line mapping, moved-code regions and semantic icons, each split into left and right sides.
 * Every type is a class of settable properties mapped to camelCase keys by Json.NET attributes,
 * with no behavior of its own.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WebAdmin.WebApi.Models
{
    public class RevisionDiffModel
    {
        /// <summary>
        /// Required.DisallowNull lets the key be absent but makes Json.NET fail deserialization
        /// when it is present with a null value; Branch and Owner below follow the same rule.
        /// </summary>
        [JsonProperty("path", Required = Required.DisallowNull)]
        public string Path { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("srcRev")]
        public RevisionInfo SrcRev { get; set; }

        [JsonProperty("dstRev")]
        public RevisionInfo DstRev { get; set; }

        [JsonProperty("diffInfo")]
        public TextDiffModel DiffInfo { get; set; }
    }

    public class RevisionInfo
    {
        /// <summary>
        /// Changeset has no Required setting, so a missing key leaves it at 0.
        /// </summary>
        [JsonProperty("changeset")]
        public int Changeset { get; set; }

        [JsonProperty("branch", Required = Required.DisallowNull)]
        public string Branch { get; set; }

        [JsonProperty("owner", Required = Required.DisallowNull)]
        public string Owner { get; set; }
    }

    public class TextDiffModel
    {
        [JsonProperty("drawingInfo")]
        public DrawingInfo DrawingInfo { get; set; }

        [JsonProperty("lineMapping")]
        public LineMapping LineMapping { get; set; }

        [JsonProperty("moveInfo")]
        public MoveInfo MoveInfo { get; set; }

        [JsonProperty("semanticInfo")]
        public SemanticInfo SemanticInfo { get; set; }
    }

    public class LineMapping
    {
        [JsonProperty("sourceEditor")]
        public List<int> SourceEditor { get; set; }

        [JsonProperty("destinationEditor")]
        public List<int> DestinationEditor { get; set; }
    }

    /// <summary>
    /// Left and right are the two sides of the diff; the same left/right split repeats in
    /// SemanticInfo, RegionsPair and InsideLineRegionsPair.
    /// </summary>
    public class DrawingInfo
    {
        [JsonProperty("left")]
        public TextBoxDrawingInfo Left { get; set; }

        [JsonProperty("right")]
        public TextBoxDrawingInfo Right { get; set; }
    }

    /// <summary>
    /// DrawingInfo groups by side first, while MoveInfo groups by kind of region first and then
    /// splits each kind into left and right lists.
    /// </summary>
    public class MoveInfo
    {
        [JsonProperty("regions")]
        public RegionsPair Regions { get; set; }

        [JsonProperty("diffRegions")]
        public RegionsPair DiffRegions { get; set; }

        [JsonProperty("insideLineRegions")]
        public InsideLineRegionsPair InsideLineRegions { get; set; }
    }

    public class SemanticInfo
    {
        [JsonProperty("left")]
        public TextBoxSemanticInfo Left { get; set; }

        [JsonProperty("right")]
        public TextBoxSemanticInfo Right { get; set; }
    }

    public class TextBoxDrawingInfo
    {
        [JsonProperty("diffRegions")]
        public List<DiffRegion> DiffRegions { get; set; }

        [JsonProperty("insideLineRegions")]
        public List<InsideLineRegion> InsideLineRegions { get; set; }
    }

    public class TextBoxSemanticInfo
    {
        [JsonProperty("diffIcons")]
        public List<DiffIcon> DiffIcons { get; set; }
    }

    public class RegionsPair
    {
        [JsonProperty("left")]
        public List<DiffRegion> Left{ get; set; }

        [JsonProperty("right")]
        public List<DiffRegion> Right{ get; set; }
    }

    public class InsideLineRegionsPair
    {
        [JsonProperty("left")]
        public List<InsideLineRegion> Left { get; set; }

        [JsonProperty("right")]
        public List<InsideLineRegion> Right { get; set; }
    }

    /// <summary>
    /// A block from InitialLine to EndLine with a fill and a border color; InsideLineRegion instead
    /// names one line and a list of column ranges on it.
    /// </summary>
    public class DiffRegion
    {
        [JsonProperty("initialLine")]
        public int InitialLine { get; set; }

        [JsonProperty("endLine")]
        public int EndLine { get; set; }

        [JsonProperty("color")]
        public RgbColor Color { get; set; }

        [JsonProperty("borderColor")]
        public RgbColor BorderColor { get; set; }
    }   

    public class InsideLineRegion
    {
        [JsonProperty("line")]
        public int Line { get; set; }

        [JsonProperty("regions")]
        public List<InsideLineTextRegion> Regions { get; set; }
    }

    /// <summary>
    /// Column range within the line given by the enclosing InsideLineRegion.
    /// </summary>
    public class InsideLineTextRegion
    {
        [JsonProperty("initialColumn")]
        public int InitialColumn { get; set; }

        [JsonProperty("endColumn")]
        public int EndColumn { get; set; }

        [JsonProperty("color")]
        public RgbColor Color { get; set; }
    }

    public class DiffIcon
    {
        /// <summary>
        /// A plain string rather than an enum, so any value passes through unchanged.
        /// </summary>
        [JsonProperty("diffIconType")]
        public string DiffIconType { get; set; }

        [JsonProperty("position")]
        public int Position { get; set; }
    }

    /// <summary>
    /// Each color channel is a separate int under the keys a, r, g and b; no range is enforced
    /// here.
    /// </summary>
    public class RgbColor
    {
        [JsonProperty("a")]
        public int A { get; set; }

        [JsonProperty("r")]
        public int R { get; set; }

        [JsonProperty("g")]
        public int G { get; set; }

        [JsonProperty("b")]
        public int B { get; set; }
    }
}
