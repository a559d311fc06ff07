/*
 * Registers a purge for one repository, identified by both RepId and name, from a request body, on
 * behalf of a user.
 */
#nullable enable

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IRegisterPurge
    {
        RegisterPurgeResponse Register(
            string organization,
            RepId repId,
            string repoName,
            RegisterPurgeRequest request,
            SEID user,
            PlasticMethodCall methodCall);
    }
}
