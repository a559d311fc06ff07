/*
 * Declares the erasure of a named organization, which takes a separate confirm string.
 */
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IEraseOrganization
    {
        ErrorResponse Erase(string organization, string confirm);
    }
}
