/*
 * Contract for renaming a repository, named by organization and GUID string, to newName within a
 * method call; the result comes back as an ErrorResponse.
 */
using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IRenameRepositoryForCollabMigration
    {
        ErrorResponse Rename(
            string organization,
            string repoGuid,
            string newName,
            PlasticMethodCall methodCall);
    }
}
