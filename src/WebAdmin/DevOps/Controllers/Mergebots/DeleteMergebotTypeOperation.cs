/*
 * Deletes a mergebot type together with every stored mergebot configuration of that type, so no
 * configuration is left referring to a definition that no longer exists.
 */
using System.Linq;

using Codice.CM.Server.Devops;

using WebAdmin.DevOps.Controllers.Plugs;
using WebAdmin.DevOps.Models;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    class DeleteMergebotTypeOperation
    {
        internal static void Delete(string mergebotTypeName, string devopsStoragePath)
        {
            // first delete all configured mergebots
            var existingMergebots = MergebotConfigStorage
                .LoadAllMergebots(devopsStoragePath)
                .Where(m => m.Type == mergebotTypeName);

            // Each matching configuration goes through MergebotConfigActions.Delete with org id 0,
            // before the definition file itself is removed.
            foreach (MergebotConfig mergebot in existingMergebots)
            {
                MergebotConfigActions.Delete(0, mergebot.Name, devopsStoragePath);
            }

            // then delete the type
            string mergebotPath = MergebotDefinitionStorage.
                FindDefinitionFilePath(devopsStoragePath, mergebotTypeName);

            MergebotDefinitionStorage.DeleteMergebot(mergebotPath);
        }
    }
}
