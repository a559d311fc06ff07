/*
 * Immutable user and token pair that BuildGitBasicAuth joins into a Basic authorization header.
 */
namespace Codice.CM.Server.Git
{
    internal readonly struct GitCredentials
    {
        internal readonly string User;
        internal readonly string Token;

        internal GitCredentials(string user, string token)
        {
            User = user;
            Token = token;
        }
    }
}
