/*
 * Declares a single-method contract that takes object ids, as longs, one at a time.
 */
namespace Codice.CM.Data.Replication
{
    public interface IObjectToCheckChecker
    {
        void AddObjectToCheck(
            long objId);
    }
}
