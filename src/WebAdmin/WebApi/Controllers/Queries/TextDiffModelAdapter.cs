/*
 * Turns the drawing info produced by the diff engine into the web API's TextDiffModel. Get is the
 * single entry point and splits the work into four sections: per-side drawing info, editor line
 * mapping, moved-block info and semantic icons. Every paired section is split into Left and Right
 * and sent through the same per-side builders, so the main diff and the moved blocks share
 * GetRegions and GetInsideLineRegions. No state is kept between calls; each helper returns newly
 * built model objects. Only the move info, the icons and individual colours are checked for null.
 */
using System.Collections.Generic;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;
using XDiffGui.Semantic;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    /// <summary>
    /// Converts the drawing info into API models, copying regions, inside-line regions and icons
    /// into new lists.
    /// </summary>
    internal static class TextDiffModelAdapter
    {
        /// <summary>
        /// DiffIcons is cast with as, so a null value or any other type gives a null SemanticInfo,
        /// as on the text-based path.
        /// </summary>
        internal static TextDiffModel Get(DiffDrawingInfo diffDrawingInfo)
        {
            // DiffRegions, InsideLineRegions and Mapping are used without null checks, so the
            // drawing info passed in must always carry all three.
            return new TextDiffModel
            {
                DrawingInfo = GetDrawingInfo(diffDrawingInfo.DiffRegions, diffDrawingInfo.InsideLineRegions),
                LineMapping = GetLineMapping(diffDrawingInfo.Mapping),
                MoveInfo = GetMoveInfo(diffDrawingInfo.MoveInfo),
                SemanticInfo = GetSemanticInfo(diffDrawingInfo.DiffIcons as DiffIcons)
            };
        }

        static DrawingInfo GetDrawingInfo(DiffRegions diffRegions, DiffInsideLineRegions insideLineRegions)
        {
            // Regions and inside-line regions are paired by side, so the left box gets both left
            // collections and the right box gets both right collections.
            return new DrawingInfo
            {
                Left = GetTextBoxDrawingInfo(diffRegions.Left, insideLineRegions.Left),
                Right = GetTextBoxDrawingInfo(diffRegions.Right, insideLineRegions.Right),
            };
        }

        static LineMapping GetLineMapping(VirtualLinesMapping mapping)
        {
            // The mapping lists are assigned as they are rather than rebuilt element by element
            // like the region lists.
            return new LineMapping
            {
                SourceEditor = mapping.Left,
                DestinationEditor = mapping.Right
            };
        }

        static SemanticInfo GetSemanticInfo(DiffIcons diffIcons)
        {
            // No icons means no semantic section in the response.
            if (diffIcons == null)
            {
                return null;
            }

            return new SemanticInfo
            {
                Left = GetIcons(diffIcons.Left),
                Right = GetIcons(diffIcons.Right)
            };
        }

        /// <summary>
        /// Move info is optional. It holds three left/right pairs: the moved regions, their diff
        /// regions and their inside-line regions.
        /// </summary>
        static MoveInfo GetMoveInfo(MoveDrawingInfo moveInfo)
        {
            // Without moved-block data, MoveInfo stays null in the model instead of becoming an
            // empty structure.
            if (moveInfo == null)
            {
                return null;
            }

            return new MoveInfo
            {
                Regions = GetRegionsPair(moveInfo.Regions),
                DiffRegions = GetRegionsPair(moveInfo.DiffRegions),
                InsideLineRegions = GetInsideLineRegionsPair(moveInfo.InsideLineRegions)
            };
        }

        /// <summary>
        /// Reused for both the moved regions and the moved blocks' diff regions, so both get the
        /// same region conversion.
        /// </summary>
        static RegionsPair GetRegionsPair(DiffRegions regions)
        {
            return new RegionsPair
            {
                Left = GetRegions(regions.Left),
                Right = GetRegions(regions.Right)
            };
        }

        static InsideLineRegionsPair GetInsideLineRegionsPair(DiffInsideLineRegions insideLineRegions)
        {
            return new InsideLineRegionsPair
            {
                Left = GetInsideLineRegions(insideLineRegions.Left),
                Right = GetInsideLineRegions(insideLineRegions.Right)
            };
        }

        /// <summary>
        /// Builds one editor box. The region list and the per-line dictionary are converted
        /// independently and do not need to describe the same lines.
        /// </summary>
        static TextBoxDrawingInfo GetTextBoxDrawingInfo(
            List<ColorTextRegion> regions,
            Dictionary<int, List<ColorInsideLineTextRegion>> insideLineRegions)
        {
            return new TextBoxDrawingInfo
            {
                DiffRegions = GetRegions(regions),
                InsideLineRegions = GetInsideLineRegions(insideLineRegions)
            };
        }

        static TextBoxSemanticInfo GetIcons(System.Collections.Generic.List<XDiffGui.Semantic.DiffIcon> icons)
        {
            // The list starts empty, so a side with no icons still yields a non-null, empty
            // DiffIcons list.
            TextBoxSemanticInfo textBoxIcons = new TextBoxSemanticInfo
            {
                DiffIcons = new System.Collections.Generic.List<Models.DiffIcon>()
            };

            // Only the icon type, as its ToString text, and the line of its position are kept.
            foreach (XDiffGui.Semantic.DiffIcon icon in icons)
            {
                textBoxIcons.DiffIcons.Add(
                    new Models.DiffIcon
                    {
                        DiffIconType = icon.IconType.ToString(),
                        Position = icon.IconPosition.Line
                    });
            }

            return textBoxIcons;
        }

        static System.Collections.Generic.List<Models.DiffRegion> GetRegions(List<ColorTextRegion> regions)
        {
            System.Collections.Generic.List<Models.DiffRegion> diffRegions = new System.Collections.Generic.List<Models.DiffRegion>();

            // One model per region, in the source order, with line numbers copied unchanged.
            foreach (ColorTextRegion region in regions)
            {
                // Both colours go through GetColor, so a region with no border colour keeps
                // BorderColor null.
                diffRegions.Add(
                    new Models.DiffRegion
                    {
                        InitialLine = region.InitialLine,
                        EndLine = region.EndLine,
                        Color = GetColor(region.Color),
                        BorderColor = GetColor(region.BorderColor)
                    });
            }

            return diffRegions;
        }

        static System.Collections.Generic.List<Models.InsideLineRegion> GetInsideLineRegions(
            Dictionary<int, List<ColorInsideLineTextRegion>> insideLineRegions)
        {
            System.Collections.Generic.List<Models.InsideLineRegion> result =
                new System.Collections.Generic.List<Models.InsideLineRegion>();

            // Each dictionary key is a line number. Output order follows dictionary enumeration,
            // which is not guaranteed to be sorted by line.
            foreach(var rg in insideLineRegions)
            {
                // Each dictionary entry becomes exactly one InsideLineRegion, so a line appears at
                // most once in the result.
                result.Add(GetInsideLineRegion(rg));
            }

            return result;
        }

        static Models.InsideLineRegion GetInsideLineRegion(KeyValuePair<int, List<ColorInsideLineTextRegion>> insideLineRegion)
        {
            Models.InsideLineRegion result = new Models.InsideLineRegion
            {
                Line = insideLineRegion.Key,
                Regions = new List<Models.InsideLineTextRegion>()
            };

            foreach (ColorInsideLineTextRegion region in insideLineRegion.Value)
            {
                // Column bounds are copied unchanged. Unlike whole-line regions, these carry only
                // a fill colour and no border colour.
                result.Regions.Add(
                new Models.InsideLineTextRegion()
                {
                    InitialColumn = region.InitialColumn,
                    EndColumn = region.EndColumn,
                    Color = GetColor(region.Color)
                });
            }

            return result;
        }

        /// <summary>
        /// For example, an ArgbColor with A 128, R 10, G 20 and B 30 becomes an RgbColor with the
        /// same four values.
        /// </summary>
        static RgbColor GetColor(ArgbColor color)
        {
            // A missing colour, for example an absent border colour, is passed through as null
            // instead of a default colour.
            if (color == null)
            {
                return null;
            }

            // All four channels are copied, including A.
            return new RgbColor
            {
                A = color.A,
                R = color.R,
                G = color.G,
                B = color.B
            };
        }
    }
}
