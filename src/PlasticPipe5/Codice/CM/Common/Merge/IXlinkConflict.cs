/*
 * Exposes the source and destination DiffXlinkChanged of an xlink conflict, read-only.
 */
namespace PlasticPipe5.Codice.CM.Common.Merge
{
    public interface IXlinkConflict
    {
        DiffXlinkChanged Src { get; }
        DiffXlinkChanged Dst { get; }
    }
}
