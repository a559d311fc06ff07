/*
 * Declares reading and raising a usage submit number, either for one organization or for every
 * organization; the server-wide raise takes a long atLeast argument.
 */
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IUsageSubmitNumber
    {
        UsageSubmitNumberResponse GetForOrganization(string organizationName);

        UsageSubmitNumberResponse RaiseForOrganization(string organizationName);

        ServerUsageSubmitNumberResponse GetForEveryOrganization();

        UsageSubmitNumberResponse RaiseForEveryOrganization(long atLeast);
    }
}
