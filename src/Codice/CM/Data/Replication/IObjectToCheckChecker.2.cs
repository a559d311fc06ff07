/*
 * Contract that receives object ids, one per call, to be checked.
 */
namespace Codice.CM.Data.Replication
{
    public interface IObjectToCheckChecker
    {
        #region Methods

        void AddObjectToCheck(long objId);

        #endregion
    }
}
