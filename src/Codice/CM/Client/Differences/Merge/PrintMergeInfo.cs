using System.IO;
using System.Text;

namespace Codice.CM.Client.Differences.Merge
{
    /// <summary>
    /// Writes the conflicts of a merge to a file, for a caller that runs the merge tool and
    /// reads what it found: a first line with the total and the not automatic count, then one
    /// line per conflict: its type and its base lines. Nothing is written without a path.
    /// </summary>
    internal static class PrintMergeInfo
    {
        internal static void ToFile(string path, MergeInfo mergeInfo)
        {
            if (string.IsNullOrEmpty(path))
                return;

            StringBuilder result = new StringBuilder();

            int total = mergeInfo.Conflicts == null ? 0 : mergeInfo.Conflicts.Conflicts.Count;
            int notAutomatic = mergeInfo.Conflicts == null ?
                0 : mergeInfo.Conflicts.NumNotAutomaticConflicts;

            result.AppendFormat("conflicts={0} notautomatic={1}", total, notAutomatic);
            result.AppendLine();

            if (mergeInfo.Conflicts != null)
            {
                foreach (FileConflict conflict in mergeInfo.Conflicts.Conflicts)
                {
                    result.AppendFormat("{0} {1} {2}",
                        conflict.Type, conflict.StartPosition, conflict.EndPosition);
                    result.AppendLine();
                }
            }

            File.WriteAllText(path, result.ToString());
        }
    }
}
