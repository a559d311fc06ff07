/*
 * Prunes a node's mappings to result lines before they are merged: it blanks entries for result
 * lines that already have a revision and drops mappings equal to an earlier one.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Client.Differences;

namespace Codice.Client.BaseCommands.Annotate.File
{
    internal static class MappingCleaner
    {
        /// <summary>
        /// Keeps the first of each group of equal mappings. j runs downward so RemoveAt never
        /// shifts an index still to be checked.
        /// </summary>
        internal static void RemoveDuplicates(List<List<int>> mappings)
        {
            for (int i = 0; i < mappings.Count - 1; i++)
            {
                List<int> mapping = mappings[i];

                for (int j = mappings.Count-1; j > i; j--)
                {
                    List<int> mapping2 = mappings[j];
                    if (MappingDuplicatedChecker.IsDuplicated(mapping, mapping2))
                    {
                        mappings.RemoveAt(j);
                    }
                }
            }
        }

        internal static void CleanAlreadyAnnotatedLines(
            List<List<int>> mappings, List<AnnotateInfo> linesInfo)
        {
            foreach (List<int> mapping in mappings)
            {
                CleanAlreadyAnnotatedLines(mapping, linesInfo);
            }
        }

        /// <summary>
        /// Edits the list in place, so every holder of this list sees the -1 entries.
        /// </summary>
        static void CleanAlreadyAnnotatedLines(
            List<int> mapping, List<AnnotateInfo> linesInfo)
        {
            for (int i = 0; i < mapping.Count; i++)
            {
                int position = mapping[i];
                if (position == -1)
                    continue;

                AnnotateInfo info = linesInfo[position];
                if (info.Rev != null)
                    mapping[i] = -1;
            }
        }
    }
}
