/*
 * Declares a resolution contract whose implementers settle a conflict by keeping either the source
 * or the destination side.
 */
namespace Codice.CM.Common.Merge
{
    public interface IKeepSrcDstResolution
    {
        void KeepSource();

        void KeepDestination();
    }
}
