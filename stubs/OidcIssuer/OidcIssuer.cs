// Plain stand-in for an OpenID Connect identity provider (sign-in services are not rebuilt), on
// 127.0.0.1: the endpoints the server's OIDC working mode calls. /authorize signs in the one user
// it was given (no login page) and redirects to redirect_uri with a one-use code and the state;
// /token exchanges a code or a refresh token, checking the client's Basic credentials, for an
// id_token signed RS256 with a key it makes, an access token and a refresh token; /userinfo
// answers the user's name and groups for an access token; /jwks publishes the public key.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Web;

using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;

using IssueTrackerServers;

namespace OidcIssuer
{
    public class OidcIssuerStandIn : StandInHttpServer
    {
        public OidcIssuerStandIn(string clientId, string clientSecret, string user, params string[] groups)
        {
            mClientId = clientId;
            mClientSecret = clientSecret;
            mUser = user;
            mGroups = groups;
            mKey = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
        }

        public string AuthorizeUrl { get { return BaseUrl + "/authorize"; } }
        public string TokenUrl { get { return BaseUrl + "/token"; } }
        public string KeysUrl { get { return BaseUrl + "/jwks"; } }
        public string UserInfoUrl { get { return BaseUrl + "/userinfo"; } }

        // The lifetime of the id_tokens it issues from now on; a negative one issues expired ones.
        public TimeSpan IdTokenLifetime { get; set; } = TimeSpan.FromMinutes(5);

        // The expires_in of the access tokens it issues from now on, in seconds.
        public int AccessTokenLifetime { get; set; } = 3600;

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            switch (request.Url.AbsolutePath)
            {
                case "/authorize":
                    Authorize(request, response);
                    return;
                case "/token":
                    Token(request, response);
                    return;
                case "/userinfo":
                    UserInfo(request, response);
                    return;
                case "/jwks":
                    Reply(response, 200, "application/json", Keys());
                    return;
                default:
                    Reply(response, 404, "text/plain", "not found");
                    return;
            }
        }

        void Authorize(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Only client_id and response_type are checked here: the scope is not read and
            // redirect_uri is not matched against a registered one, where an OpenID Connect
            // provider requires the openid scope and rejects a redirect_uri that was not
            // registered.
            if (request.QueryString["client_id"] != mClientId ||
                request.QueryString["response_type"] != "code")
            {
                Reply(response, 400, "text/plain", "unknown client or response type");
                return;
            }

            string code = Guid.NewGuid().ToString("N");
            string redirectUri = request.QueryString["redirect_uri"];
            mCodes[code] = new Grant(redirectUri, request.QueryString["nonce"]);

            response.Redirect(redirectUri + "?code=" + code +
                "&state=" + HttpUtility.UrlEncode(request.QueryString["state"]));
        }

        void Token(HttpListenerRequest request, HttpListenerResponse response)
        {
            string expected = "Basic " + Convert.ToBase64String(
                Encoding.ASCII.GetBytes(mClientId + ":" + mClientSecret));
            if (request.Headers["Authorization"] != expected)
            {
                Reply(response, 401, "application/json", "{\"error\":\"invalid_client\"}");
                return;
            }

            var form = HttpUtility.ParseQueryString(ReadBody(request));
            Grant grant = null;

            if (form["grant_type"] == "authorization_code" &&
                mCodes.TryRemove(form["code"] ?? string.Empty, out grant) &&
                grant.RedirectUri != form["redirect_uri"])
                grant = null;

            if (form["grant_type"] == "refresh_token" &&
                mRefreshTokens.TryGetValue(form["refresh_token"] ?? string.Empty, out _))
                grant = new Grant(form["redirect_uri"], null);

            if (grant == null)
            {
                Reply(response, 400, "application/json", "{\"error\":\"invalid_grant\"}");
                return;
            }

            string accessToken = Guid.NewGuid().ToString("N");
            string refreshToken = Guid.NewGuid().ToString("N");
            mAccessTokens[accessToken] = mUser;
            mRefreshTokens[refreshToken] = mUser;

            Reply(response, 200, "application/json", JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "id_token", IdToken(grant.Nonce) },
                { "access_token", accessToken },
                { "refresh_token", refreshToken },
                { "token_type", "Bearer" },
                { "expires_in", AccessTokenLifetime }
            }));
        }

        void UserInfo(HttpListenerRequest request, HttpListenerResponse response)
        {
            string bearer = request.Headers["Authorization"] ?? string.Empty;
            // Access tokens here never expire, though the token response states an expires_in; a
            // real provider rejects a token at /userinfo once that lifetime has passed.
            if (!bearer.StartsWith("Bearer ") ||
                !mAccessTokens.TryGetValue(bearer.Substring("Bearer ".Length), out string user))
            {
                Reply(response, 401, "application/json", "{\"error\":\"invalid_token\"}");
                return;
            }

            Reply(response, 200, "application/json", JsonConvert.SerializeObject(
                new Dictionary<string, object> { { "sub", user }, { "name", user }, { "groups", mGroups } }));
        }

        string IdToken(string nonce)
        {
            DateTime now = DateTime.UtcNow;
            Dictionary<string, object> claims = new Dictionary<string, object> { { "name", mUser } };
            if (nonce != null)
                claims["nonce"] = nonce;

            // Unlike a real issuer, which sets iat to the moment of issue, this one sets iat and
            // nbf ten minutes before exp. With the default five-minute lifetime the token runs
            // from now minus 5 minutes to now plus 5; with a lifetime of minus one minute it runs
            // from now minus 11 to now minus 1.
            return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = BaseUrl,
                Audience = mClientId,
                Subject = new ClaimsIdentity(new[] { new Claim("sub", mUser) }),
                Claims = claims,
                IssuedAt = now.Add(IdTokenLifetime).AddMinutes(-10),
                NotBefore = now.Add(IdTokenLifetime).AddMinutes(-10),
                Expires = now.Add(IdTokenLifetime),
                SigningCredentials = new SigningCredentials(mKey, SecurityAlgorithms.RsaSha256)
            });
        }

        string Keys()
        {
            JsonWebKey key = JsonWebKeyConverter.ConvertFromRSASecurityKey(
                new RsaSecurityKey(mKey.Rsa.ExportParameters(false)) { KeyId = mKey.KeyId });
            return JsonConvert.SerializeObject(new
            {
                keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = key.Kid, n = key.N, e = key.E } }
            });
        }

        class Grant
        {
            internal Grant(string redirectUri, string nonce)
            {
                RedirectUri = redirectUri;
                Nonce = nonce;
            }

            internal readonly string RedirectUri;
            internal readonly string Nonce;
        }

        readonly string mClientId;
        readonly string mClientSecret;
        readonly string mUser;
        readonly string[] mGroups;
        readonly RsaSecurityKey mKey;
        readonly ConcurrentDictionary<string, Grant> mCodes = new ConcurrentDictionary<string, Grant>();
        readonly ConcurrentDictionary<string, string> mAccessTokens = new ConcurrentDictionary<string, string>();
        readonly ConcurrentDictionary<string, string> mRefreshTokens = new ConcurrentDictionary<string, string>();
    }
}
