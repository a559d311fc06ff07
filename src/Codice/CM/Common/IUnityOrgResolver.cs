/*
 * Try-style lookups of an organization id from a slug, optionally passing a username and a token
 * or password.
 */
namespace Codice.CM.Common
{
    public interface IUnityOrgResolver
    {
        bool TryGetIdFromSlug(string slug, out string genesisOrgId);

        bool TryGetIdFromSlugUsingCredentials(
            string slug, string username, string tokenOrPassword, out string genesisOrgId);
    }
}
