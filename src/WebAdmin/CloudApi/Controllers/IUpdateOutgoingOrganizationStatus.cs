/*
 * Asynchronously adds a history entry for an outgoing organization, yielding an error body and
 * HTTP status pair.
 */
#nullable enable

using System.Net;
using System.Threading.Tasks;

using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IUpdateOutgoingOrganizationStatus
    {
        Task<(ErrorResponse response, HttpStatusCode httpStatus)> Update(AddOutgoingOrganizationHistoryEntryRequest request);
    }
}
