/*
 * Immutable pair of a secured path id and a branch id, set once in the constructor and exposed
 * only through read-only properties.
 */
using System.Xml.Serialization;
using Codice.CM.Server;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Server
{
    public class SecuredPathBranchEntry
    {
        public SecuredPathBranchEntry(long secPathId, long brId)
        {
            mSecPathId = secPathId;
            mBranchId = brId;
        }

        public long SecuredPathId { get { return mSecPathId; } }
        public long BranchId { get { return mBranchId; } }

        long mBranchId;
        long mSecPathId;
    }
}
