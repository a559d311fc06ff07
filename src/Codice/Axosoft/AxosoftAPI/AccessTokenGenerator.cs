/*
 * Obtains an OAuth2 access token for the tracker API using the password grant. The token endpoint
 * is the configured root URL plus AUTHENTICATION_URI. Client id, client secret, user and decrypted
 * password go as GET query parameters, together with the fixed grant type and scope. The JSON
 * reply is then read for either a token or an error.
 */
using System.Collections.Specialized;

using log4net;
using Newtonsoft.Json;

using Codice.Client.IssueTracker.Axosoft;
using Codice.Utils;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class AccessTokenGenerator
    {
        /// <summary>
        /// Returns null if the request fails, empty text if the reply names an error, and otherwise
        /// the token. AxosoftHandler treats both null and empty as an authentication failure.
        /// </summary>
        internal static string GenerateSecurityToken(
            Codice.Client.IssueTracker.IssueTrackerConfiguration config)
        {
            string tokenGeneratorUrl =
                config.GetValue(Codice.Client.IssueTracker.Axosoft.AxosoftConfigurationParameters.AXOSOFT_ROOT_URL)
                + AxosoftConstants.AUTHENTICATION_URI;

            // The stored password setting goes through CryptoServices.GetDecryptedPassword before
            // it is sent.
            return GetAPIAccessToken(
                config.GetValue(Codice.Client.IssueTracker.Axosoft.AxosoftConfigurationParameters.CLIENT_ID),
                config.GetValue(Codice.Client.IssueTracker.Axosoft.AxosoftConfigurationParameters.CLIENT_SECRET),
                config.GetValue(Codice.Client.IssueTracker.Axosoft.AxosoftConfigurationParameters.USER),
                CryptoServices.GetDecryptedPassword(
                    config.GetValue(Codice.Client.IssueTracker.Axosoft.AxosoftConfigurationParameters.PASSWORD)),
                    tokenGeneratorUrl);
        }

        static string GetAPIAccessToken(
            string clientId,
            string clientSecret,
            string username,
            string password,
            string url)
        {
            return GetAPIAccessToken(
                new AxosoftAuthenticationInfo()
                {
                    ClientId = clientId,
                    ClientSecret = clientSecret,
                    Username = username,
                    Password = password
                }, url);
        }

        static string GetAPIAccessToken(AxosoftAuthenticationInfo authInfo, string url)
        {
            mLog.DebugFormat("Going to get token from URL {0}", url);
            NameValueCollection data = new NameValueCollection();
            data.Add("grant_type", AxosoftAuthenticationInfo.GrantType);
            data.Add("scope", AxosoftAuthenticationInfo.Scope);
            data.Add("username", authInfo.Username);
            data.Add("password", authInfo.Password);
            data.Add("client_id", authInfo.ClientId);
            data.Add("client_secret", authInfo.ClientSecret);

            // The failure's ErrorMsg is not used here, so a rejected request leaves no log entry
            // from this class.
            AxosoftAPIResponse response = APIRequest.MakeGetRequest(url, data);
            if (!response.Success)
                return null;

            // Members absent from the JSON stay null, so a reply without "error" reaches the token
            // return; a body that is not valid JSON makes DeserializeObject throw.
            AxosoftAuthenticationResponse axosoftAuthResponse =
                JsonConvert.DeserializeObject<AxosoftAuthenticationResponse>(response.ResponseData);

            if (!string.IsNullOrEmpty(axosoftAuthResponse.Error))
            {
                mLog.ErrorFormat(
                    "Can't retrieve Ontime access token. {0} : {1}",
                    axosoftAuthResponse.Error,
                    axosoftAuthResponse.ErrorDescr);
                return string.Empty;
            }

            return axosoftAuthResponse.AccessToken;
        }

        static readonly ILog mLog = LogManager.GetLogger("Ontime Token Generator");
    }
}
