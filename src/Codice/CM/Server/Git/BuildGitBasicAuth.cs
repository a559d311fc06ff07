/*
 * Builds an HTTP Basic Authorization header value by Base64-encoding the UTF-8 bytes of user, a
 * colon and the token.
 */
using System;
using System.Text;

namespace Codice.CM.Server.Git
{
    internal static class BuildGitBasicAuth
    {
        internal static string Build(GitCredentials credentials)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(
                credentials.User + ":" + credentials.Token);

            return "Basic " + Convert.ToBase64String(bytes);
        }
    }
}
