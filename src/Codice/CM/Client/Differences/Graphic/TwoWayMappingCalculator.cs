/*
 * Walks the blocks in order with one 0-based cursor per side: lines before a block are paired one
 * to one, a block takes as many virtual lines as its longer side with -1 on the shorter, and lines
 * after the last block are paired, with -1 once a side runs out.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Builds the virtual lines that keep both editors aligned: equal lines face each other, and
    /// the shorter side of each changed block is padded with blank lines.
    /// </summary>
    public static class TwoWayMappingCalculator
    {
        public static VirtualLinesMapping CalculateMapping(
            List<DifferencesBlock> diffBlocks,
            int leftNumLines,
            int rightNumLines)
        {
            VirtualLinesMapping result = new VirtualLinesMapping();

            int left = 0;
            int right = 0;

            foreach (DifferencesBlock block in diffBlocks)
            {
                int blockLeftStart = block.InitialBasePosition - 1;

                // Equal lines are paired up to the block's left start, with the right cursor
                // moving alongside, and stop at either file's end.
                while (left < blockLeftStart && left < leftNumLines && right < rightNumLines)
                    Add(result, left++, right++);

                int leftLength = block.EndBasePosition - block.InitialBasePosition + 1;
                int rightLength = block.EndComparePosition - block.InitialComparePosition + 1;

                // Example: a block of 2 left and 3 right lines adds (l, r), (l+1, r+1) and (-1,
                // r+2).
                for (int i = 0; i < Math.Max(leftLength, rightLength); i++)
                {
                    Add(result,
                        i < leftLength ? left + i : -1,
                        i < rightLength ? right + i : -1);
                }

                left += leftLength;
                right += rightLength;
            }

            while (left < leftNumLines || right < rightNumLines)
            {
                Add(result,
                    left < leftNumLines ? left++ : -1,
                    right < rightNumLines ? right++ : -1);
            }

            return result;
        }

        static void Add(VirtualLinesMapping mapping, int left, int right)
        {
            mapping.Left.Add(left);
            mapping.Right.Add(right);
        }
    }
}
