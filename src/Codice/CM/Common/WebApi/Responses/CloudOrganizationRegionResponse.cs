/*
 * Holds an organization's server and web server addresses, version and encryption flag, plus
 * nested error code and message fields.
 */
namespace Codice.CM.Common.WebApi.Responses
{
    public class CloudOrganizationRegionResponse
    {
        public string Organization;

        public string Server;

        public string WebServer;

        public int Version;

        public bool IsEncrypted;

        public ErrorFields Error;

        public class ErrorFields
        {
            public string ErrorCode;

            public string Message;
        }
    }
}
