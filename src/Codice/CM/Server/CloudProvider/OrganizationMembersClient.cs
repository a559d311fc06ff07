/*
 * Fetches an organization's members from the cloud REST API. It reads the security config from
 * server configuration, parses out the token and base Uri, calls the members endpoint with the
 * secret-key header, and deserializes the JSON into OrganizationInfo. Unexpected status codes,
 * error payloads and most exceptions produce a log entry and OrganizationInfo.Empty. A
 * WebException with status ProtocolError instead becomes a CmException.
 */
using System;

using Newtonsoft.Json;

using Codice.CM.Common;
using Codice.LogWrapper;

using static Codice.CM.Server.CloudProvider.CloudProvider;
using System.Net;

namespace Codice.CM.Server.CloudProvider
{
    internal class OrganizationMembersClient :
        IGetOrganizationInfo
    {
        OrganizationInfo IGetOrganizationInfo.Get(string organization)
        {
            try
            {
                // Configuration is read and parsed on every call, so changes to the security
                // config take effect on the next request.
                CloudSecurityInfo securityInfo = CloudSecurityInfo.Parse(
                    ServerConf.Get().GetSecurityConfig());

                string requestResult;
                int statusCode;
                string statusDescription;

                // The name is escaped as one path segment, and null is treated as empty; e.g. "my
                // org" becomes "my%20org".
                InvokePlasticSCMComRestApiWithSecretKey.Result result =
                    InvokePlasticSCMComRestApiWithSecretKey.TryToInvoke(
                        string.Format("/api/cloud/organizations/{0}/members",
                            Uri.EscapeDataString(organization ?? string.Empty)),
                        securityInfo.Uri,
                        securityInfo.Token,
                        out requestResult,
                        out statusCode,
                        out statusDescription);

                if (result == InvokePlasticSCMComRestApiWithSecretKey.Result.UnexpectedStatusCode)
                {
                    mLog.WarnFormat("Unexpected status code obtaining organization members for org '{0}': [{1}] {2}",
                        organization, statusCode, statusDescription);
                    return OrganizationInfo.Empty;
                }

                // An empty body deserializes to null, which fails the check below and is returned
                // as null rather than Empty.
                OrganizationInfo orgerr = JsonConvert.DeserializeObject<OrganizationInfo>(requestResult);
                if (orgerr != null && orgerr.Error != null)
                {
                    mLog.WarnFormat("Error obtaining organization members for org: {0}. {1}. {2}.",
                                    organization, orgerr.Error.ErrorCode, orgerr.Error.Message);
                    return OrganizationInfo.Empty;
                }
                return orgerr;
            }
            catch (Exception ex)
            {
                string message = string.Format("Unable to retrieve the members of organization '{0}': {1}",
                    organization, ex.Message);
                // For web failures the status is appended, e.g. " (ProtocolError)", to tell
                // network problems from server replies.
                WebException webException = ex as WebException;
                if (webException != null)
                {
                    message += string.Format(" ({0})", webException.Status);
                }
                mLog.Error(message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                // ProtocolError means the server answered with an error HTTP status; that case is
                // raised to the caller instead of being hidden behind an empty result.
                if (webException != null &&
                    webException.Status == WebExceptionStatus.ProtocolError)
                {
                    throw new CmException("ORGANIZATION_MEMBERS_EMPTY");
                }

                return OrganizationInfo.Empty;
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("OrganizationMembersClient");
    }
}
