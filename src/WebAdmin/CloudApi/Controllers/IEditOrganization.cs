/*
 * Declares an edit of a named organization from a request, returning an ErrorResponse.
 */
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IEditOrganization
    {
        ErrorResponse Edit(string organization, EditOrganizationRequest request);
    }
}
