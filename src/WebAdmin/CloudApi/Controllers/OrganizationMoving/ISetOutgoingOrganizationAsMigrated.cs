/*
 * Asynchronously marks an outgoing organization, by id, as migrated to the named destination node,
 * yielding an error body and status.
 */
#nullable enable

using System.Net;
using System.Threading.Tasks;

using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers.OrganizationMoving
{
    public interface ISetOutgoingOrganizationAsMigrated
    {
        Task<(ErrorResponse response, HttpStatusCode httpStatus)> SetAsync(uint organizationId, string destinationNodeName);
    }
}
