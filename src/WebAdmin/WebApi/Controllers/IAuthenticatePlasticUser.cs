/*
 * Declares four bool-returning checks, each scoped to an organization and a method call. The two
 * validation methods output an SEID through an out parameter, and the two refresh methods output a
 * new token string.
 */
using Codice.CM.Common;
using PlasticPipe.Server;

namespace WebAdmin.WebApi.Controllers
{
    public interface IAuthenticatePlasticUser
    {
        bool IsValidUserPassword(
            string organization,
            string user,
            string password,
            PlasticMethodCall methodCall,
            out SEID seid);

        bool IsValidJwtAuth(
            string organization,
            string token,
            PlasticMethodCall methodCall,
            out SEID seid);

        /// <summary>
        /// Unlike TryRefreshJwtToken, takes a user name alongside the token.
        /// </summary>
        bool TryRefreshUserAndToken(
            string organization,
            string user,
            string token,
            PlasticMethodCall methodCall,
            out string newToken);

        bool TryRefreshJwtToken(
            string organization,
            string token,
            PlasticMethodCall methodCall,
            out string newToken);
    }
}
