/*
 * Computes an edit script between two element sequences. CalculateHunks trims the common prefix
 * and suffix, then searches the middle round by round in order of edit distance, keeping a copy of
 * the reached positions after each round. BuildHunks walks those copies back to list removed base
 * indices and added compare indices, and GroupHunks merges adjacent edits into hunks.
 * CalculateDifferences and BuildBlock expand hunks into per-element entries, while
 * GetChangesPerUnit only sums hunk lengths and can stop the search early.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// Element diff of two IDiffComparable sequences (shortest edit script, O(ND)).
    /// Positions in the resulting ItemDiffs are 1-based. Each changed region pairs its lines as
    /// Replaced, then lists the base lines left over as Removed and the compare lines left over
    /// as Added; an Added line's BasePosition is the base line it follows (0 at the start).
    /// OldData and NewData hold the compared elements themselves (TextLine for a TextFile).
    /// </summary>
    public static class FileDiff
    {
        public static DiffCollection CalculateDifferences(
            IDiffComparable baseContent, IDiffComparable compareContent)
        {
            DiffCollection result = new DiffCollection();

            foreach (Hunk hunk in CalculateHunks(baseContent, compareContent, -1))
                AddDifferences(result, baseContent, compareContent, hunk);

            return result;
        }

        /// <summary>
        /// Removed plus added elements per element of both sequences: 0 for equal contents, 1
        /// for contents with nothing in common. Returns -1 as soon as the value is known to
        /// exceed maxAllowedChangesPerUnit (a value of 1 or more sets no limit).
        /// </summary>
        public static double GetChangesPerUnit(
            IDiffComparable baseContent,
            IDiffComparable compareContent,
            double maxAllowedChangesPerUnit)
        {
            int units = baseContent.NumElements + compareContent.NumElements;

            // Two empty sequences count as identical, which also avoids dividing by zero below.
            if (units == 0)
                return 0;

            // Example: 10 + 10 elements with a limit of 0.25 allow floor(5.0) = 5 edits. A
            // negative limit also gives a negative count, which CalculateHunks treats as no limit,
            // and a limit of 0 allows no edit at all.
            int maxChanges = maxAllowedChangesPerUnit >= 1 ?
                -1 : (int)Math.Floor(maxAllowedChangesPerUnit * units);

            List<Hunk> hunks = CalculateHunks(baseContent, compareContent, maxChanges);

            if (hunks == null)
                return -1;

            int changes = 0;
            // Each edit is one removed or added element, so the summed hunk lengths equal the edit
            // distance; for example, 2 removed and 4 added out of 4 + 6 elements gives 6 / 10 =
            // 0.6.
            foreach (Hunk hunk in hunks)
                changes += hunk.BaseLength + hunk.CompareLength;

            return (double)changes / units;
        }

        internal static DifferencesBlock BuildBlock(
            IDiffComparable baseContent, IDiffComparable compareContent, Hunk hunk)
        {
            DifferencesBlock result = new DifferencesBlock();
            result.InitialBasePosition = hunk.BaseStart + 1;
            // End positions are 1-based and inclusive, so an empty side ends one before it starts:
            // BaseStart 3 with BaseLength 0 gives positions 4 to 3.
            result.EndBasePosition = hunk.BaseStart + hunk.BaseLength;
            result.InitialComparePosition = hunk.CompareStart + 1;
            result.EndComparePosition = hunk.CompareStart + hunk.CompareLength;

            AddDifferences(result.Differences, baseContent, compareContent, hunk);
            return result;
        }

        /// <summary>
        /// A changed region: BaseLength base elements from BaseStart (0-based) became
        /// CompareLength compare elements from CompareStart.
        /// </summary>
        internal class Hunk
        {
            internal int BaseStart;
            internal int BaseLength;
            internal int CompareStart;
            internal int CompareLength;

            internal int BaseEnd { get { return BaseStart + BaseLength; } }
            internal int CompareEnd { get { return CompareStart + CompareLength; } }
        }

        /// <summary>
        /// Returns null when maxChanges (if not negative) is exceeded.
        /// </summary>
        internal static List<Hunk> CalculateHunks(
            IDiffComparable a, IDiffComparable b, int maxChanges)
        {
            int n = a.NumElements;
            int m = b.NumElements;

            int prefix = 0;
            while (prefix < n && prefix < m && AreEqual(a, prefix, b, prefix))
                prefix++;

            int suffix = 0;
            // The suffix is limited to what the prefix left, so the two never overlap: for ABC
            // against ABXC the prefix is 2, the suffix is 1, and only X remains, with innerN 0 and
            // innerM 1.
            while (suffix < n - prefix && suffix < m - prefix &&
                   AreEqual(a, n - 1 - suffix, b, m - 1 - suffix))
                suffix++;

            List<Hunk> result = new List<Hunk>();

            int innerN = n - prefix - suffix;
            int innerM = m - prefix - suffix;

            if (innerN == 0 && innerM == 0)
                return result;

            List<int[]> trace = new List<int[]>();
            int max = innerN + innerM;
            // v[offset + k] is the furthest x reached on diagonal k = x - y; an offset of max + 1
            // keeps offset + k ± 1 inside the array for every k from -max to max, and the zero at
            // v[offset + 1] starts round 0 at (0, 0).
            int offset = max + 1;
            int[] v = new int[2 * max + 3];
            int d;

            for (d = 0; d <= max; d++)
            {
                // This is checked before each round, so a script of exactly maxChanges edits is
                // still found.
                if (maxChanges >= 0 && d > maxChanges)
                    return null;

                for (int k = -d; k <= d; k += 2)
                {
                    // The search steps down (an added compare element) from diagonal k + 1 at the
                    // lower edge or when that neighbour reached further, and otherwise steps right
                    // (a removed base element) from k - 1; it then follows equal elements along
                    // the diagonal.
                    int x = (k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1])) ?
                        v[offset + k + 1] : v[offset + k - 1] + 1;
                    int y = x - k;

                    while (x < innerN && y < innerM &&
                           AreEqual(a, prefix + x, b, prefix + y))
                    {
                        x++;
                        y++;
                    }

                    v[offset + k] = x;

                    if (x >= innerN && y >= innerM)
                    {
                        // Each round stores a full copy of v, so memory grows as rounds times (2 *
                        // max + 3); BuildHunks needs the copy from every earlier round.
                        trace.Add((int[])v.Clone());
                        return BuildHunks(trace, offset, innerN, innerM, prefix);
                    }
                }

                trace.Add((int[])v.Clone());
            }

            return result;
        }

        static List<Hunk> BuildHunks(
            List<int[]> trace, int offset, int n, int m, int prefix)
        {
            // Walks the trace back from (n, m), collecting each edit as a base or compare index.
            List<int> removed = new List<int>();
            List<int> added = new List<int>();

            int x = n;
            int y = m;

            // trace[d] holds v after round d, so the step taken in round d is found from trace[d -
            // 1] with the same rule as the forward search; round 0 only follows equal elements and
            // adds no edit.
            for (int d = trace.Count - 1; d > 0; d--)
            {
                int[] v = trace[d - 1];
                int k = x - y;

                int prevK = (k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1])) ?
                    k + 1 : k - 1;
                int prevX = v[offset + prevK];
                int prevY = prevX - prevK;

                // This undoes the diagonal run of equal elements, leaving x and y one step past
                // where the previous round ended.
                while (x > prevX && y > prevY)
                {
                    x--;
                    y--;
                }

                // Indices stay relative to the trimmed middle here, and GroupHunks adds the
                // prefix; they are collected from the end, which is why both lists are reversed.
                if (prevK == k + 1)
                    added.Add(prevY);
                else
                    removed.Add(prevX);

                x = prevX;
                y = prevY;
            }

            removed.Reverse();
            added.Reverse();

            return GroupHunks(removed, added, prefix);
        }

        static List<Hunk> GroupHunks(List<int> removed, List<int> added, int prefix)
        {
            List<Hunk> result = new List<Hunk>();

            int ri = 0;
            int ai = 0;
            // Offset of compare index over base index outside the hunks.
            int shift = 0;

            while (ri < removed.Count || ai < added.Count)
            {
                // Additions are moved into base coordinates by subtracting shift, so the next hunk
                // starts at whichever edit comes first. Example: removed [2, 3], added [2] and
                // shift 0 give BaseStart 2, BaseLength 2 and CompareLength 1, after which shift
                // becomes -1.
                int baseStart = ri < removed.Count ? removed[ri] : int.MaxValue;
                int addedAsBase = ai < added.Count ? added[ai] - shift : int.MaxValue;

                Hunk hunk = new Hunk();
                hunk.BaseStart = Math.Min(baseStart, addedAsBase);
                hunk.CompareStart = hunk.BaseStart + shift;

                while (ri < removed.Count && removed[ri] == hunk.BaseStart + hunk.BaseLength)
                {
                    hunk.BaseLength++;
                    ri++;
                }

                while (ai < added.Count && added[ai] == hunk.CompareStart + hunk.CompareLength)
                {
                    hunk.CompareLength++;
                    ai++;
                }

                // Removals can follow additions in the same region.
                while (ri < removed.Count && removed[ri] == hunk.BaseStart + hunk.BaseLength)
                {
                    hunk.BaseLength++;
                    ri++;
                }

                shift += hunk.CompareLength - hunk.BaseLength;

                hunk.BaseStart += prefix;
                hunk.CompareStart += prefix;
                result.Add(hunk);
            }

            return result;
        }

        static void AddDifferences(
            DiffCollection result,
            IDiffComparable baseContent,
            IDiffComparable compareContent,
            Hunk hunk)
        {
            // The first min(BaseLength, CompareLength) elements are paired, with the compare data
            // passed before the base data; for example, 1 base and 3 compare elements give one
            // pair and two additions.
            int paired = Math.Min(hunk.BaseLength, hunk.CompareLength);

            for (int i = 0; i < paired; i++)
            {
                result.Add(new ItemDiff(
                    hunk.BaseStart + i + 1,
                    hunk.CompareStart + i + 1,
                    GetData(compareContent, hunk.CompareStart + i),
                    GetData(baseContent, hunk.BaseStart + i)));
            }

            for (int i = paired; i < hunk.BaseLength; i++)
            {
                result.Add(new ItemDiff(
                    hunk.BaseStart + i + 1,
                    GetData(baseContent, hunk.BaseStart + i)));
            }

            for (int i = paired; i < hunk.CompareLength; i++)
            {
                // Every leftover addition gets BaseEnd, which is the 1-based position of the
                // hunk's last base element, or of the element just before the hunk when none was
                // removed.
                result.Add(new ItemDiff(
                    hunk.BaseEnd,
                    hunk.CompareStart + i + 1,
                    GetData(compareContent, hunk.CompareStart + i)));
            }
        }

        static object GetData(IDiffComparable content, int index)
        {
            return content.GetElement(index);
        }

        static bool AreEqual(IDiffComparable a, int i, IDiffComparable b, int j)
        {
            object left = a.GetElement(i);
            object right = b.GetElement(j);

            if (left == null)
                return right == null;

            return left.Equals(right);
        }
    }
}
