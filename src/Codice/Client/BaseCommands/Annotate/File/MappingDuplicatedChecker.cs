/*
 * Compares node-to-result line mappings, so equal ones are stored only once or collapsed to one.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Annotate.File
{
    internal class MappingDuplicatedChecker
    {
        internal static bool IsDifferentToAll(
            List<int> mapping, List<List<int>> mappings)
        {
            if (mappings.Count == 0)
                return true; // Mapping is inevitably different

            foreach (List<int> otherMapping in mappings)
            {
                if (IsDuplicated(otherMapping, mapping))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Compares only the first mappingA.Count entries, so mappingB must be at least that long.
        /// </summary>
        internal static bool IsDuplicated(
            List<int> mappingA, List<int> mappingB)
        {
            for (int i = 0; i < mappingA.Count; i++)
            {
                if (mappingA[i] != mappingB[i])
                    return false;
            }

            return true;
        }
    }
}
