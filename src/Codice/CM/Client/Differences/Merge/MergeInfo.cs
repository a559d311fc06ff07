/*
 * Loads base, source (Left) and destination (Right) and computes their conflicts.
 * CalculateConflicts walks both lists of hunks against the base at once, starting each region at
 * the earliest pending hunk and growing it while hunks of either side join; each side with hunks
 * there gets one block of its version, built with that side's running line offset. A region is
 * automatic unless both sides changed it into different lines.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Merge
{
    /// <summary>
    /// Three-way text merge of the contributors of a MergeToolInfo: diffs base to source and
    /// base to destination, and turns each base region changed by either side into a
    /// FileConflict (changes that overlap or touch the same point make one region).
    /// </summary>
    public class MergeInfo
    {
        public TextFile BaseFile;
        public TextFile SrcFile;
        public TextFile DstFile;
        public ConflictCollection Conflicts;

        public MergeInfo(MergeToolInfo toolInfo)
        {
            BaseFile = Load(toolInfo.Base, toolInfo.ComparisonMethod);
            SrcFile = Load(toolInfo.Left, toolInfo.ComparisonMethod);
            DstFile = Load(toolInfo.Right, toolInfo.ComparisonMethod);

            Conflicts = CalculateConflicts(BaseFile, SrcFile, DstFile);
        }

        static TextFile Load(MergeFileInfo info, ComparisonMethodTypes comparisonMethod)
        {
            return new TextFile(info.FileName, comparisonMethod, info.Encoding);
        }

        internal static ConflictCollection CalculateConflicts(
            TextFile baseFile, TextFile srcFile, TextFile dstFile)
        {
            List<FileDiff.Hunk> srcHunks = FileDiff.CalculateHunks(baseFile, srcFile, -1);
            List<FileDiff.Hunk> dstHunks = FileDiff.CalculateHunks(baseFile, dstFile, -1);

            ConflictCollection result = new ConflictCollection();

            int si = 0;
            int di = 0;
            int srcShift = 0;
            int dstShift = 0;

            while (si < srcHunks.Count || di < dstHunks.Count)
            {
                // start is the earliest pending hunk, which always joins the region, so each pass
                // consumes at least one hunk and the loop ends.
                int start = System.Math.Min(
                    si < srcHunks.Count ? srcHunks[si].BaseStart : int.MaxValue,
                    di < dstHunks.Count ? dstHunks[di].BaseStart : int.MaxValue);
                int end = start;

                int srcFirst = si;
                int dstFirst = di;

                // Grows the region while a hunk of either side starts inside it or at its end.
                bool bGrown = true;
                // Repeats because a destination hunk can push end far enough to take in more
                // source hunks, and the other way round: source [2, 5) and destination [4, 6) give
                // start 2 and end 6.
                while (bGrown)
                {
                    bGrown = false;

                    while (si < srcHunks.Count && Touches(srcHunks[si], start, end))
                    {
                        end = System.Math.Max(end, srcHunks[si].BaseEnd);
                        si++;
                        bGrown = true;
                    }

                    while (di < dstHunks.Count && Touches(dstHunks[di], start, end))
                    {
                        end = System.Math.Max(end, dstHunks[di].BaseEnd);
                        di++;
                        bGrown = true;
                    }
                }

                FileConflict conflict = new FileConflict();
                // A 0-based start plus 1 and an excluded end give the 1-based inclusive range; an
                // insertion at base 7 gives StartPosition 8 and EndPosition 7.
                conflict.StartPosition = start + 1;
                conflict.EndPosition = end;

                // A side with no hunk in the region gets no block, and its shift stays right
                // because its lines there equal the base.
                if (si > srcFirst)
                {
                    conflict.SrcDifferencesBlocks.Add(BuildRegionBlock(
                        baseFile, srcFile, srcHunks, srcFirst, si, start, end, ref srcShift));
                }

                if (di > dstFirst)
                {
                    conflict.DstDifferencesBlocks.Add(BuildRegionBlock(
                        baseFile, dstFile, dstHunks, dstFirst, di, start, end, ref dstShift));
                }

                conflict.Type = GetConflictType(conflict, srcFile, dstFile);

                if (conflict.Type == FileConflictTypes.NotAutomatic)
                    result.NumNotAutomaticConflicts++;

                result.Conflicts.Add(conflict);
            }

            return result;
        }

        /// <summary>
        /// A hunk joins when it begins at the region's start, which takes in insertions into an
        /// empty region, or before its end.
        /// </summary>
        static bool Touches(FileDiff.Hunk hunk, int start, int end)
        {
            return hunk.BaseStart == start || hunk.BaseStart < end;
        }

        /// <summary>
        /// The side's version of base lines [start, end) as one block: its hunks in the region
        /// joined with the unchanged base lines between them. shift is the side's compare offset
        /// before the region, and is moved past it.
        /// </summary>
        static DifferencesBlock BuildRegionBlock(
            TextFile baseFile,
            TextFile sideFile,
            List<FileDiff.Hunk> hunks,
            int first,
            int last,
            int start,
            int end,
            ref int shift)
        {
            int regionShift = 0;
            for (int i = first; i < last; i++)
                regionShift += hunks[i].CompareLength - hunks[i].BaseLength;

            FileDiff.Hunk region = new FileDiff.Hunk();
            region.BaseStart = start;
            region.BaseLength = end - start;
            region.CompareStart = start + shift;
            region.CompareLength = end - start + regionShift;

            shift += regionShift;

            return FileDiff.BuildBlock(baseFile, sideFile, region);
        }

        static FileConflictTypes GetConflictType(
            FileConflict conflict, TextFile srcFile, TextFile dstFile)
        {
            // Only one side changed the region, so the sides cannot clash.
            if (conflict.SrcDifferencesBlocks.Count == 0 ||
                conflict.DstDifferencesBlocks.Count == 0)
                return FileConflictTypes.Automatic;

            // Each list holds at most one block here, the one BuildRegionBlock made.
            DifferencesBlock src = conflict.SrcDifferencesBlocks[0];
            DifferencesBlock dst = conflict.DstDifferencesBlocks[0];

            int srcLength = src.EndComparePosition - src.InitialComparePosition + 1;
            int dstLength = dst.EndComparePosition - dst.InitialComparePosition + 1;

            if (srcLength != dstLength)
                return FileConflictTypes.NotAutomatic;

            for (int i = 0; i < srcLength; i++)
            {
                // Block positions are 1-based, so -1 gives the element index; two sides of length
                // 0, both deleting the region, end as Automatic.
                object srcLine = srcFile.GetElement(src.InitialComparePosition - 1 + i);
                object dstLine = dstFile.GetElement(dst.InitialComparePosition - 1 + i);

                if (!srcLine.Equals(dstLine))
                    return FileConflictTypes.NotAutomatic;
            }

            return FileConflictTypes.Automatic;
        }
    }
}
