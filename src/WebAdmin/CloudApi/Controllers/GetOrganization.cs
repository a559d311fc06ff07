/*
 * Builds the organization info response for a name by resolving its id from the configured
 * organizations. Any exception is logged as a warning and turned into a response that carries only
 * an error.
 */
using System;

using Codice.CM.Server;
using Codice.LogWrapper;

using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public class GetOrganization : IGetOrganizationInfo
    {
        OrganizationInfoResponse IGetOrganizationInfo.Get(string organizationName)
        {
            try
            {
                var result = new OrganizationInfoResponse
                {
                    Id = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organizationName),
                    Name = organizationName
                };

                return result;
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Unable to retrieve organization info for '{0}': {1}", organizationName, ex.Message);
                // The failure response sets no Id or Name, so callers must check Error rather than
                // rely on the id.
                return new OrganizationInfoResponse { Error = new ErrorResponse.ErrorFields { Message = ex.Message, ErrorCode = "ApiError" } };
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("GetOrganization");
    }
}
