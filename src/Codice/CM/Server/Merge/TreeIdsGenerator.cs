/*
 * Hands out ids from a per-instance counter that starts at long.MinValue: the first call returns
 * long.MinValue, the next long.MinValue + 1, and so on.
 */
namespace Codice.CM.Server.Merge
{
    public class TreeIdsGenerator : IIdGenerator
    {
        #region IIdGenerator implementtation

        public long GetNextId()
        {
            return mIdSequence++;
        }

        #endregion

        #region Public methods

        public TreeIdsGenerator()
        {
        }

        #endregion

        #region Private attributes

        long mIdSequence = long.MinValue;
        
        #endregion
    }
}
