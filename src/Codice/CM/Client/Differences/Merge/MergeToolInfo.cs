using System.Text;

namespace Codice.CM.Client.Differences.Merge
{
    /// <summary>
    /// What a merge is asked to do: the three contributors, how lines are compared, and where
    /// the result (and, if MergeInfoOutput is set, a summary of the conflicts) is written.
    /// </summary>
    public class MergeToolInfo
    {
        public MergeFileInfo Base;
        public MergeFileInfo Left;
        public MergeFileInfo Right;

        public bool Automatic;
        public bool SilentMode;
        public ComparisonMethodTypes ComparisonMethod = ComparisonMethodTypes.NotIgnore;
        public MergeResolutionType MergeResolutionType = MergeResolutionType.Normal;

        public string ResultFile;
        public Encoding ResultEncoding;
        public string MergeInfoOutput;
    }
}
