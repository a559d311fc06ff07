/*
 * Reads a changeset id from, and writes a changeset object id into, objects of any type T.
 */
namespace Codice.CM.Data.Replication
{
    public interface IChangesetIdProxy<T>
    {
        long GetChangesetId(T obj);

        void SetChangesetObjectId(T obj, long csetObjId);
    }
}
