/*
 * Holds password-grant credentials; GrantType and Scope are fixed values sent with every token
 * request.
 */
namespace Codice.Axosoft.AxosoftAPI
{
    internal class AxosoftAuthenticationInfo
    {
        public const string GrantType = "password";
        public const string Scope = "read write";

        public string Username;
        public string Password;
        public string ClientId;
        public string ClientSecret;
    }
}
