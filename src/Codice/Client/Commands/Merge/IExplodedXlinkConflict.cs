/*
 * An xlink conflict that also carries its own merge source and merge result, plus a copy-merge
 * flag.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.Client.Commands.Merge
{
    public interface IExplodedXlinkConflict : IXlinkConflict
    {
        MergeSource XlinkMergeSource { get; }
        MergeResult XlinkMergeResult { get; }

        bool IsCopyMerge { get; }
    }
}
