/*
 * Exposes the two changed xlink diffs, source and destination, that make up one xlink conflict.
 */
namespace Codice.CM.Common.Merge
{
    public interface IXlinkConflict
    {
        DiffXlinkChanged Src { get; }
        DiffXlinkChanged Dst { get; }
    }
}
