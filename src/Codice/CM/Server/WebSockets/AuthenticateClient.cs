/*
 * Checks an API key from a client message against keys kept in a ConnApiKeyFolder under a DevOps
 * base path, scoped by organization. ParseMessage reads the key and organization name from JSON
 * into Data. Authenticate turns that Data into a Result whose Succeeded and OrganizationId fields
 * report the outcome.
 */
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;

namespace Codice.CM.Server.WebSockets
{
    public class AuthenticateClient
    {
        public AuthenticateClient(
            string devOpsBasePath,
            IGetOrganizationId getOrganizationId)
        {
            mKeysFolder = new ConnApiKeyFolder(devOpsBasePath);
            mGetOrganizationId = getOrganizationId;
        }

        public static Data ParseMessage(string message)
        {
            var result = new Data();
            result.ApiKey = JSONReader.ReadProperty(message, API_KEY);
            result.Organization = JSONReader.ReadProperty(message, ORGANIZATION);
            return result;
        }

        public Result Authenticate(Data data)
        {
            var result = new Result();

            // With neither an organization name nor a resolver, the key is checked under
            // organization id 0.
            if (string.IsNullOrEmpty(data.Organization)
                && mGetOrganizationId == null)
            {
                result.Succeeded = mKeysFolder.Exists(0, data.ApiKey);
                return result;
            }

            // Having only one of the two fails at once, with Result left at its defaults:
            // Succeeded false and OrganizationId 0.
            if (string.IsNullOrEmpty(data.Organization)
                || mGetOrganizationId == null)
                return result;

            if (!mGetOrganizationId.TryGetOrganizationId(
                    data.Organization, out result.OrganizationId))
                return result;

            // The resolved id both scopes the key lookup and is returned to the caller.
            result.Succeeded = mKeysFolder.Exists(result.OrganizationId, data.ApiKey);
            return result;
        }

        public class Data
        {
            public string ApiKey;
            public string Organization;
        }

        public class Result
        {
            public bool Succeeded;
            public uint OrganizationId;
        }

        const string API_KEY = "key";
        const string ORGANIZATION = "organization";

        readonly ConnApiKeyFolder mKeysFolder;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
