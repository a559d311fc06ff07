/*
 * Generic accessor that reads a changeset id from an object of type T and writes a changeset
 * object id to it.
 */
namespace Codice.CM.Data.Replication
{
    public interface IChangesetIdProxy<T>
    {
        #region Public methods

        long GetChangesetId(T obj);

        void SetChangesetObjectId(T obj, long csetObjId);

        #endregion
    }
}
