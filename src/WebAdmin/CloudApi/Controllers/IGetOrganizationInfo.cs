/*
 * Declares a lookup of organization information by organization name.
 */
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IGetOrganizationInfo
    {
        OrganizationInfoResponse Get(string organizationName);
    }
}
