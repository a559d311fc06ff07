/*
 * Maps an API key within one organization to the user it belongs to, or to null when storage has
 * no entry.
 */
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    internal static class AuthenticateRequestFromApiKey
    {
        internal static string GetAuthenticatedUser(
            uint orgId,
            string apiKey,
            ApiKeyStorage apiKeyStorage)
        {
            return apiKeyStorage.User.Get(orgId, apiKey)?.User;
        }
    }
}
