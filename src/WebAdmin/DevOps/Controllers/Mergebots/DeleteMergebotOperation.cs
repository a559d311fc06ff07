using WebAdmin.DevOps.Controllers.Plugs;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    static class DeleteMergebotOperation
    {
        internal static void Delete(string mergebotName, string devopsStoragePath)
        {
            // stop the mergebot if running and remove the configuration file
            MergebotConfigActions.Delete(0, mergebotName, devopsStoragePath);
        }
    }
}
