/*
 * Immutable record of one lock that collides with a request: the item path, the owner's SEID text
 * and the workspace name.
 */
using Codice.CM.Common;
using Codice.CM.Server.Lock;

namespace Codice.CM.Server {
    public class CollidingLock {
        public readonly string CmPath;
        public readonly string SEID;
        public readonly string WorkspaceName;

        public CollidingLock(string cmPath, string seid, string wkName) {
            CmPath = cmPath;
            SEID = seid;
            WorkspaceName = wkName;
        }
    }
}
