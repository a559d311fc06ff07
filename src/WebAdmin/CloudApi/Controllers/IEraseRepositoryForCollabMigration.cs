/*
 * Contract for erasing a repository, named by organization and GUID string, within a method call;
 * it returns an ErrorResponse.
 */
using Codice;

using Codice.CM.Common;
using PlasticPipe.Server;

using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IEraseRepositoryForCollabMigration
    {
        ErrorResponse Erase(
            string organization,
            string repoGuid,
            PlasticMethodCall methodCall);
    }
}
