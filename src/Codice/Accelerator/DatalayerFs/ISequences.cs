/*
 * Declares id sequences: one that yields the next namespace object id, and one that reserves a
 * count of value ids in a namespace.
 */
namespace Codice.Accelerator.DatalayerFs
{
    public interface ISequences
    {
        uint GetNextNamespacesObjectId();
        uint GetNextValueIds(uint orgId, uint namespaceId, uint count);
    }
}
