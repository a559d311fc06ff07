/*
 * Contract for archiving and unarchiving an organization by id and name. Both calls take a
 * callback URI and return nothing to the caller.
 */
using Codice.CM.Common;
using PlasticPipe.Server;

using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IArchiveOrganization
    {
        void Archive(
            uint id,
            string organizationName,
            string CallbackUri);

        void Unarchive(
            uint id,
            string organizationName,
            string CallbackUri);
    }
}
