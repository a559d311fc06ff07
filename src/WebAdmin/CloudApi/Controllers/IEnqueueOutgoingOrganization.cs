/*
 * Queues an outgoing organization move and returns an error body paired with an HTTP status.
 */
#nullable enable

using System.Net;

using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IEnqueueOutgoingOrganization
    {
        (ErrorResponse response, HttpStatusCode httpStatus) Enqueue(MoveOrganizationOutRequest request);
    }
}
