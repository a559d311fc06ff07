using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Client.Differences;
using Codice.LogWrapper;
using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// Merges the multi-file trees of a refactor group at once, so a declaration one side moved
    /// to another file gets the other side's changes where it now is. On success each file of
    /// the group is written to its result path (the paths follow the order of the files in the
    /// trees); on conflicts nothing is written and the result is false.
    /// </summary>
    public static class AutomaticSemanticMergeMultiFile
    {
        public static bool Merge(
            SemanticMergeSource source,
            List<string> resultPaths,
            List<Encoding> resultEncodings,
            Language language,
            ComparisonMethodTypes comparisonMethod,
            TextComparer.Settings textSettings)
        {
            List<Conflict> conflicts;
            TreeNode result = AutomaticSemanticMerge.Merge(
                source.BaseTree,
                source.SrcTree,
                source.DstTree,
                comparisonMethod,
                textSettings,
                out conflicts);

            if (conflicts.Count > 0)
            {
                mLog.DebugFormat("The {0} multi-file merge has {1} conflicts. First: {2}",
                    language, conflicts.Count, conflicts[0]);
                return false;
            }

            if (result.Children.Count != resultPaths.Count)
                return false;

            for (int i = 0; i < resultPaths.Count; i++)
            {
                File.WriteAllText(
                    resultPaths[i],
                    SemanticTreeMerger.GetText(result.Children[i]),
                    resultEncodings[i] ?? new UTF8Encoding(false));
            }

            return true;
        }

        static readonly ILog mLog = LogManager.GetLogger("AutomaticSemanticMergeMultiFile");
    }
}
