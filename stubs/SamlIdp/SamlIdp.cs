// Plain stand-in for a SAML 2.0 identity provider and the directory behind it (sign-in services
// are not rebuilt), on 127.0.0.1: what the server's SAML working mode calls. /metadata publishes
// the IdP's entity descriptor with the signing certificate it makes; /sso reads the AuthnRequest
// of the HTTP-Redirect binding and, signing in the one user it was given (no login page), answers
// the auto-posting form of a signed Response for the service provider's callback, made with the
// served ITfoxtec.Identity.Saml2. The directory answers the Graph calls the provider makes: a
// client-credentials token, the user by id and the user's groups.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Xml;

using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Schemas;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using Microsoft.IdentityModel.Tokens.Saml2;
using Newtonsoft.Json;

using IssueTrackerServers;

namespace SamlIdp
{
    public class SamlIdpStandIn : StandInHttpServer
    {
        public SamlIdpStandIn(string userId, string userName, params string[] groups)
        {
            mUserId = userId;
            mUserName = userName;
            mGroups = groups;
            mMetadataCertificate = MakeCertificate();
            Certificate = mMetadataCertificate;
        }

        public string MetadataUrl { get { return BaseUrl + "/metadata"; } }
        public string SignOnUrl { get { return BaseUrl + "/sso"; } }
        public string GraphBaseUrl { get { return BaseUrl + "/graph"; } }
        public string GraphLoginUrl { get { return BaseUrl + "/login"; } }

        // The service provider's callback, which the identity provider is configured with.
        public string CallbackUrl { get; set; }

        // The certificate responses are signed with; another one makes responses the metadata
        // does not vouch for.
        public X509Certificate2 Certificate { get; set; }

        public static X509Certificate2 MakeCertificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest(
                    "CN=saml-idp-stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 made = request.CreateSelfSigned(
                    DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(
                        made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
                }
            }
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;

            if (path == "/metadata")
            {
                Reply(response, 200, "application/samlmetadata+xml", Metadata());
                return;
            }

            if (path == "/sso")
            {
                Reply(response, 200, "text/html", SignOn(request.QueryString["SAMLRequest"]));
                return;
            }

            if (path.StartsWith("/login/") && path.EndsWith("/oauth2/v2.0/token"))
            {
                var form = HttpUtility.ParseQueryString(ReadBody(request));
                // Any tenant in the path and any client id pass as long as some client_secret is
                // sent, and the answer holds no token_type or expires_in; Microsoft's token
                // endpoint checks the credentials and returns both fields.
                if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["client_secret"]))
                {
                    Reply(response, 401, "application/json", "{\"error\":\"invalid_client\"}");
                    return;
                }
                string token = Guid.NewGuid().ToString("N");
                mGraphTokens[token] = true;
                Reply(response, 200, "application/json", "{\"access_token\":\"" + token + "\"}");
                return;
            }

            if (path.StartsWith("/graph/v1.0/"))
            {
                Graph(request, response, path.Substring("/graph/v1.0/".Length));
                return;
            }

            // /slo, which the metadata lists as the logout service, also ends here with 404.
            Reply(response, 404, "text/plain", "not found");
        }

        void Graph(HttpListenerRequest request, HttpListenerResponse response, string path)
        {
            string bearer = request.Headers["Authorization"] ?? string.Empty;
            if (!bearer.StartsWith("Bearer ") || !mGraphTokens.ContainsKey(bearer.Substring("Bearer ".Length)))
            {
                Reply(response, 401, "application/json", "{\"error\":\"InvalidAuthenticationToken\"}");
                return;
            }

            string[] parts = path.Split('/');
            if (parts[0] != "users" || parts.Length < 2 || parts[1] != mUserId)
            {
                Reply(response, 404, "application/json", "{\"error\":\"Request_ResourceNotFound\"}");
                return;
            }

            // Two parts, users/{id}, give the user; any longer path under that user, whatever its
            // last segment, gives the groups as a value list with each name as both id and
            // displayName, where Graph answers only known relations and gives groups GUID ids.
            object body = parts.Length == 2
                ? new { id = mUserId, displayName = mUserName, mail = mUserName + "@example.com" }
                : new { value = mGroups.Select(g => new { id = g, displayName = g }).ToArray() };
            Reply(response, 200, "application/json", JsonConvert.SerializeObject(body));
        }

        string Metadata()
        {
            EntityDescriptor descriptor = new EntityDescriptor(Configuration())
            {
                IdPSsoDescriptor = new IdPSsoDescriptor
                {
                    SigningCertificates = new[] { X509CertificateLoader.LoadCertificate(mMetadataCertificate.RawData) },
                    SingleSignOnServices = new[]
                    {
                        new SingleSignOnService { Binding = ProtocolBindings.HttpRedirect, Location = new Uri(SignOnUrl) }
                    },
                    SingleLogoutServices = new[]
                    {
                        new SingleLogoutService { Binding = ProtocolBindings.HttpPost, Location = new Uri(BaseUrl + "/slo") }
                    },
                    NameIDFormats = new[] { NameIdentifierFormats.Persistent }
                }
            };
            return new Saml2Metadata(descriptor).CreateMetadata().ToXml();
        }

        // The AuthnRequest arrives raw-deflated and base64-encoded: its ID is answered, and its
        // Issuer is the audience the assertion is for.
        string SignOn(string samlRequest)
        {
            XmlDocument authnRequest = new XmlDocument();
            using (DeflateStream inflate = new DeflateStream(
                new MemoryStream(Convert.FromBase64String(samlRequest)), CompressionMode.Decompress))
                authnRequest.Load(inflate);

            string requestId = authnRequest.DocumentElement.GetAttribute("ID");
            string audience = authnRequest.DocumentElement["Issuer", "urn:oasis:names:tc:SAML:2.0:assertion"].InnerText;

            Saml2AuthnResponse response = new Saml2AuthnResponse(Configuration())
            {
                InResponseTo = new Saml2Id(requestId),
                Status = Saml2StatusCodes.Success,
                Destination = new Uri(CallbackUrl),
                NameId = new Saml2NameIdentifier(mUserId, NameIdentifierFormats.Persistent),
                ClaimsIdentity = new ClaimsIdentity(new[]
                {
                    new Claim(ClaimTypes.NameIdentifier, mUserId),
                    new Claim("http://schemas.microsoft.com/identity/claims/objectidentifier", mUserId),
                    new Claim(ClaimTypes.Name, mUserName)
                })
            };
            response.CreateSecurityToken(audience, subjectConfirmationLifetime: 5, issuedTokenLifetime: 60);

            // A RelayState sent with the AuthnRequest is not passed back in the posted form here,
            // where the HTTP-Redirect binding has the identity provider return it unchanged.
            return new Saml2PostBinding().Bind(response).PostContent;
        }

        Saml2Configuration Configuration()
        {
            return new Saml2Configuration { Issuer = BaseUrl, SigningCertificate = Certificate };
        }

        readonly string mUserId;
        readonly string mUserName;
        readonly string[] mGroups;
        readonly X509Certificate2 mMetadataCertificate;
        readonly ConcurrentDictionary<string, bool> mGraphTokens = new ConcurrentDictionary<string, bool>();
    }
}
