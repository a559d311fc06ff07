/*
 * Picks one mapping from a node's lines to result lines when several paths reached the node with
 * different mappings. GetMergedMapping tries, in order: a mapping that reaches every unresolved
 * result line; the same test after dropping lines that no mapping reaches; an entry-by-entry merge
 * that fails on any conflict; and finally the mapping that misses the fewest unresolved lines.
 * Each ContributorInfo pairs a mapping with the unresolved lines it misses, and the second step
 * trims those lists in place.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Client.Differences;

namespace Codice.Client.BaseCommands.Annotate.File
{
    public class MappingMerger
    {
        public static List<int> GetMergedMapping(
            List<List<int>> mappings,
            List<AnnotateInfo> linesInfo,
            ComparisonMethodTypes comparisonMethod)
        {
            if (mappings.Count == 1)
                return mappings[0];

            List<ContributorInfo> contributors =
                BuildContributorsInfo(mappings, linesInfo);

            ContributorInfo contributor =
                GetContributorWithoutMissingUnresolvedLines(contributors);

            if (contributor != null)
                return contributor.Mapping;

            RemoveCommonMissingUnresolvedLines(contributors);

            contributor = GetContributorWithoutMissingUnresolvedLines(contributors);

            if (contributor != null)
                return contributor.Mapping;

            List<int> mergedMapping = Merge(contributors, linesInfo, comparisonMethod);

            if (mergedMapping != null)
                return mergedMapping;

            contributor = GetContributorWithLessMissingUnresolvedLines(contributors);

            return contributor.Mapping;
        }

        static List<ContributorInfo> BuildContributorsInfo(
            List<List<int>> mappings,
            List<AnnotateInfo> linesInfo)
        {
            List<ContributorInfo> contributors = new List<ContributorInfo>(mappings.Count);

            foreach (List<int> mapping in mappings)
            {
                ContributorInfo contributorInfo = new ContributorInfo();

                contributorInfo.Mapping = mapping;
                contributorInfo.MissingUnresolvedLines = GetMissingUnresolvedLines(
                    mapping, linesInfo);

                contributors.Add(contributorInfo);
            }

            return contributors;
        }

        static List<int> GetMissingUnresolvedLines(
            List<int> mapping, List<AnnotateInfo> linesInfo)
        {
            List<int> missingLines = new List<int>();

            // Using this index as an optimisation, so Contains
            // is not applied to all the mapping
            int index = 0;

            for (int i = 0; i < linesInfo.Count; i++)
            {
                AnnotateInfo lineInfo = linesInfo[i];
                if (lineInfo.Rev != null)
                    continue;

                bool bFound = false;

                for (int j = index; j < mapping.Count; j++)
                {
                    if (mapping[j] != i)
                        continue;

                    bFound = true;
                    index = j+1;
                    break;
                }

                if (bFound)
                    continue;

                missingLines.Add(i);
            }

            return missingLines;
        }

        static ContributorInfo GetContributorWithoutMissingUnresolvedLines(
            List<ContributorInfo> contributors)
        {
            foreach (ContributorInfo contributor in contributors)
            {
                if (contributor.MissingUnresolvedLines.Count == 0)
                    return contributor;
            }

            return null;
        }

        static void RemoveCommonMissingUnresolvedLines(List<ContributorInfo> contributors)
        {
            // Iterates a copy because RemoveMissingUnresolvedLine removes from this same list. A
            // line missing for every contributor is always in the first one's list, so this list
            // covers them all.
            List<int> missingLines = new List<int>(
                contributors[0].MissingUnresolvedLines);

            foreach (int line in missingLines)
            {
                if (!IsMissingUnresolvedLineForAll(line, contributors))
                    continue;

                RemoveMissingUnresolvedLine(line, contributors);
            }
        }

        static bool IsMissingUnresolvedLineForAll(
            int line, IList<ContributorInfo> contributors)
        {
            foreach (ContributorInfo contributor in contributors)
            {
                if (!contributor.MissingUnresolvedLines.Contains(line))
                    return false;
            }

            return true;
        }

        static void RemoveMissingUnresolvedLine(
            int line, IList<ContributorInfo> contributors)
        {
            foreach (ContributorInfo contributor in contributors)
            {
                contributor.MissingUnresolvedLines.Remove(line);
            }
        }

        /// <summary>
        /// Builds a mapping entry by entry. Contributors that map an entry to the same result line,
        /// or to lines with equal content, agree, and the lower index is kept; any other
        /// disagreement returns null. All mappings must be at least as long as the first one.
        /// </summary>
        static List<int> Merge(
            List<ContributorInfo> contributors,
            List<AnnotateInfo> linesInfo,
            ComparisonMethodTypes comparisonMethod)
        {
            int resultLinesCount = contributors[0].Mapping.Count;
            List<int> mergedMapping = new List<int>(resultLinesCount);

            Dictionary<int, object> alreadyMapped = new Dictionary<int, object>();

            for (int i = 0; i < resultLinesCount; i++)
            {
                int original = -1;

                foreach (ContributorInfo contributor in contributors)
                {
                    int mappedLine = contributor.Mapping[i];
                    if (mappedLine == -1)
                        continue;

                    if (original == -1)
                    {
                        original = mappedLine;
                        continue;
                    }

                    if (original == mappedLine)
                        continue;

                    if (IsSameContent(original, mappedLine, linesInfo, comparisonMethod))
                    {
                        original = Math.Min(original, mappedLine);
                        continue;
                    }

                    return null;
                }

                if (original == -1)
                {
                    mergedMapping.Add(original);
                    continue;
                }

                // A result line already taken by an earlier entry is not reused, so each result
                // line appears at most once in the merged mapping.
                if (alreadyMapped.ContainsKey(original))
                {
                    mergedMapping.Add(-1);
                    continue;
                }

                alreadyMapped.Add(original, null);

                mergedMapping.Add(original);
            }

            return mergedMapping;
        }

        /// <summary>
        /// Null and empty contents count as equal to each other. Other texts are compared through
        /// TextLine under the chosen comparison method.
        /// </summary>
        static bool IsSameContent(
            int map1,
            int map2,
            List<AnnotateInfo> linesInfo,
            ComparisonMethodTypes comparisonMethod)
        {
            string content1 = linesInfo[map1].Content;
            string content2 = linesInfo[map2].Content;

            if (content1 == content2)
                return true;

            if (string.IsNullOrEmpty(content1))
                return string.IsNullOrEmpty(content2);

            if (string.IsNullOrEmpty(content2))
                return false;

            TextLine line1 = new TextLine(content1, comparisonMethod, null);
            TextLine line2 = new TextLine(content2, comparisonMethod, null);

            return line1.Equals(line2);
        }

        /// <summary>
        /// On a tie, the &gt;= comparison selects the later contributor.
        /// </summary>
        static ContributorInfo GetContributorWithLessMissingUnresolvedLines(
            List<ContributorInfo> contributors)
        {
            ContributorInfo selected = null;

            foreach (ContributorInfo contributor in contributors)
            {
                if (selected == null ||
                    selected.MissingUnresolvedLines.Count
                    >= contributor.MissingUnresolvedLines.Count)
                {
                    selected = contributor;
                }
            }

            return selected;
        }

        /// <summary>
        /// A candidate mapping and the unresolved result lines it does not reach.
        /// </summary>
        class ContributorInfo
        {
            internal List<int> Mapping;
            internal List<int> MissingUnresolvedLines;
        }
    }
}
