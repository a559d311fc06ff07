/*
 * Maps an object info to its security object type. Objects inside a repository carry both the
 * repository id and their own id. Repositories and triggers carry their id, and the repository
 * server carries none. Any other kind of info yields null.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager
{
    public static class SotFromObjInfo
    {
        public static Codice.CM.Server.SOT Get(
            Codice.CM.Common.ObjectInfo objInfo)
        {
            if (objInfo is ObjectInRepInfo)
            {
                ObjectInRepInfo objInRepInfo = (ObjectInRepInfo)objInfo;

                return new SOTRepObject(
                      objInRepInfo.RepId,objInRepInfo.Id);
            }

            if (objInfo is RepositoryServerInfo)
                return new SOTRepositoryServer();

            if (objInfo is RepositoryInfo)
                return new SOTRepository(((RepositoryInfo)objInfo).Id);

            if (objInfo is TriggerInfo)
                return new SOTTrigger(((TriggerInfo)objInfo).Id);

            return null;
        }
    }
}
