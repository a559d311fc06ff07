using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using OidcIssuer;
using PlasticPipe;
using SamlIdp;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.Security
{
    /// <summary>
    /// The sign-ins a client starts and a browser ends, on second servers in the OIDC and SAML
    /// working modes, against stand-ins of the identity providers. The test is the browser: it
    /// follows the sign-in link to the provider and hands the provider's answer to the web admin
    /// callback's action, then the client picks the signed-in user up by the sign-in's state.
    /// The action is called on the second server's copy of the web admin directly: over HTTP a
    /// second server's web host finds the first copy's controllers (the default load context's).
    /// </summary>
    [Collection("Server")]
    public class SignInTests : IClassFixture<SlapdFixture>
    {
        /// <summary>
        /// xUnit hands every test in the class the same SlapdFixture, and only the LDAP fallback
        /// test uses its port and admin credentials.
        /// </summary>
        public SignInTests(SlapdFixture slapd)
        {
            mSlapd = slapd;
        }

        /// <summary>
        /// Short names for the modes that Anonymous and As put into the credentials; each must
        /// match the mode the second server runs in.
        /// </summary>
        const SEIDWorkingMode Oidc = SEIDWorkingMode.OIDCWorkingMode;
        const SEIDWorkingMode Saml = SEIDWorkingMode.SAMLWorkingMode;

        [Fact]
        public void AnOidcSignInGivesATokenThatCallsAndABadIdTokenSignsNobodyIn()
        {
            // The client id and secret passed here are the same plastic and s3cret that
            // OidcSettings writes into the server's configuration.
            using (OidcIssuerStandIn idp = new OidcIssuerStandIn("plastic", "s3cret", "Ana", "devs"))
            using (SecondServer server = new SecondServer(OidcSettings(idp), WorkingMode("OIDCWorkingMode")))
            {
                // The state is the only link between the client's GetSEID calls and the browser's
                // callback.
                Guid state = Guid.NewGuid();
                OidcSignInInfo info = Anonymous(server.Port, Oidc).GetOidcSignInUrl(state);
                Assert.StartsWith(idp.AuthorizeUrl + "?client_id=plastic&state=" + state, info.SignInUrl);
                // Before the callback arrives the state is known but has no user, so GetSEID
                // reports it as pending rather than as bad credentials.
                Assert.IsType<CmOidcStateAuthenticationPendingException>(Record.Exception(
                    () => Anonymous(server.Port, Oidc).GetSEID(state.ToString(), string.Empty)));

                // Browse returns the provider's redirect, the callback URL with code and state.
                // The action's page model then shows the display name Ana.
                Assert.Equal("Ana", Callback(server, Browse(info.SignInUrl)));

                // Once resolved, the state yields a SEID whose Data is the lowercase ana, not the
                // display name.
                SEID ana = Anonymous(server.Port, Oidc).GetSEID(state.ToString(), string.Empty);
                Assert.Equal("ana", ana.Data);
                ISecurityHandler security = As<ISecurityHandler>(server.Port, ana, Oidc);
                Assert.Equal("ana", security.GetNameFromSEID(ana));

                idp.IdTokenLifetime = TimeSpan.FromMinutes(-5);
                Guid expired = Guid.NewGuid();
                string answer = Browse(Anonymous(server.Port, Oidc)
                    .GetOidcSignInUrl(expired).SignInUrl);
                // Invoke wraps the action's exception, hence InnerException. The type is compared
                // by full name because the action runs in the second server's copy of the code,
                // whose types need not be the test's Type objects.
                Assert.Equal(typeof(CmInvalidCredentialsException).FullName,
                    Record.Exception(() => Callback(server, answer)).InnerException.GetType().FullName);
                // The failed callback leaves this state without a user, so asking for its SEID now
                // fails authentication instead of staying pending.
                Assert.IsAssignableFrom<CmAuthenticationException>(Record.Exception(
                    () => Anonymous(server.Port, Oidc).GetSEID(expired.ToString(), string.Empty)));
            }
        }

        [Fact]
        public void AnExpiredOidcTokenIsRenewedWithTheProvidersRefreshToken()
        {
            // An access token lifetime of 1 that the two-second sleep below outlasts.
            using (OidcIssuerStandIn idp = new OidcIssuerStandIn("plastic", "s3cret", "Ana") { AccessTokenLifetime = 1 })
            using (SecondServer server = new SecondServer(OidcSettings(idp), WorkingMode("OIDCWorkingMode")))
            {
                Guid state = Guid.NewGuid();
                Callback(server, Browse(Anonymous(server.Port, Oidc).GetOidcSignInUrl(state).SignInUrl));
                SEID ana = Anonymous(server.Port, Oidc).GetSEID(state.ToString(), string.Empty);
                System.Threading.Thread.Sleep(2000);

                // Calls made with the stale access token are refused.
                Assert.IsAssignableFrom<CmAuthenticationException>(Record.Exception(
                    () => As<ISecurityHandler>(server.Port, ana, Oidc).GetNameFromSEID(ana)));
                // Tokens issued from here on last long enough to make the call after renewal.
                idp.AccessTokenLifetime = 3600;
                // GetSEID with the user name and the old SEID's password, which is the token,
                // renews it. A new password on the result proves a new token was issued.
                SEID renewed = Anonymous(server.Port, Oidc).GetSEID("ana", ana.Password);

                Assert.NotEqual(ana.Password, renewed.Password);
                // The LOCALHOST spelling gives the renewed SEID a connection pool of its own, so
                // its credentials are actually sent.
                Assert.Equal("ana", As<ISecurityHandler>(server.Port, renewed, Oidc, "LOCALHOST")
                    .GetNameFromSEID(renewed));
            }
        }

        [Fact]
        public void AnOidcServerFindsItsUsersInTheLdapDirectoryItFallsBackOn()
        {
            // Ana signs in through OIDC, while the names checked below come from the slapd
            // directory.
            using (OidcIssuerStandIn idp = new OidcIssuerStandIn("plastic", "s3cret", "Ana"))
            using (SecondServer server = new SecondServer(
                OidcSettings(idp).Replace("</OidcSettings>", LdapFallback + "</OidcSettings>") +
                "<SecurityConfig>" + Codice.CM.ConfigureHelper.ConfigureHelper.BuildSecurityConfigString(
                    "LDAP", "127.0.0.1", mSlapd.Port.ToString(), SlapdFixture.AdminDn,
                    SlapdFixture.AdminPassword, "example.com") + "</SecurityConfig>",
                WorkingMode("OIDCWorkingMode")))
            {
                // The same sign-in path as the first test, here only to get a working SEID to make
                // lookups with.
                Guid state = Guid.NewGuid();
                Callback(server, Browse(Anonymous(server.Port, Oidc).GetOidcSignInUrl(state).SignInUrl));
                SEID ana = Anonymous(server.Port, Oidc).GetSEID(state.ToString(), string.Empty);
                ISecurityHandler security = As<ISecurityHandler>(server.Port, ana, Oidc);

                // Ana signed in; Alice is only in the directory.
                Assert.Equal("alice", security.GetSEIDFromName("Alice", false).Data);
                // Resolving the SEID alice back to Alice goes the other way, from the uid to the
                // cn display name.
                Assert.Equal("Alice", security.GetNameFromSEID(new SEID("alice", false)));
                // A display name absent from the directory gives null rather than an exception.
                Assert.Null(security.GetSEIDFromName("Nobody Here", false));
            }
        }

        /// <summary>
        /// LDAP filters with %ID%, %PATTERN%, %DISPLAYNAME% and %DN% placeholders, written with
        /// &amp;amp; because they are spliced into XML text. Users are inetOrgPerson entries keyed
        /// by uid and shown by cn. Groups are groupOfNames entries keyed and shown by cn.
        /// EntryByIdFilter takes an id that matches either a uid or a cn.
        /// </summary>
        const string LdapFallback = "<LdapFallbackSettings><UserIdAttribute>uid</UserIdAttribute>" +
            "<UserDisplayNameAttribute>cn</UserDisplayNameAttribute><GroupIdAttribute>cn</GroupIdAttribute>" +
            "<GroupDisplayNameAttribute>cn</GroupDisplayNameAttribute>" +
            "<EntryByIdFilter>(|(uid=%ID%)(cn=%ID%))</EntryByIdFilter><UserByIdFilter>(uid=%ID%)</UserByIdFilter>" +
            "<GroupByIdFilter>(&amp;(objectClass=groupOfNames)(cn=%ID%))</GroupByIdFilter>" +
            "<AllUsersFilter>(objectClass=inetOrgPerson)</AllUsersFilter>" +
            "<UsersByPatternFilter>(&amp;(objectClass=inetOrgPerson)(cn=*%PATTERN%*))</UsersByPatternFilter>" +
            "<UserByDisplayNameFilter>(&amp;(objectClass=inetOrgPerson)(cn=%DISPLAYNAME%))</UserByDisplayNameFilter>" +
            "<AllGroupsFilter>(objectClass=groupOfNames)</AllGroupsFilter>" +
            "<GroupsByPatternFilter>(&amp;(objectClass=groupOfNames)(cn=*%PATTERN%*))</GroupsByPatternFilter>" +
            "<GroupByDisplayNameFilter>(&amp;(objectClass=groupOfNames)(cn=%DISPLAYNAME%))</GroupByDisplayNameFilter>" +
            "<GroupsByMemberDnFilter>(&amp;(objectClass=groupOfNames)(member=%DN%))</GroupsByMemberDnFilter>" +
            "</LdapFallbackSettings>";

        [Fact]
        public void ASamlSignInGivesATokenThatCallsAndAResponseSignedByAnotherKeySignsNobodyIn()
        {
            // 4f1c-oid is what becomes the SEID's Data and what the callback page shows. Bea is
            // what GetNameFromSEID returns.
            using (SamlIdpStandIn idp = new SamlIdpStandIn("4f1c-oid", "Bea", "g-devs"))
            using (SecondServer server = new SecondServer(SamlSettings(idp), WorkingMode("SAMLWorkingMode")))
            {
                idp.CallbackUrl = "https://127.0.0.1:" + ServerConf(server, "GetWebAdminToolSslPort") + "/account/saml-callback";
                Guid id = Guid.NewGuid();
                SamlSignOnInfo info = Anonymous(server.Port, Saml).GetSamlSignOnInfo(id);
                Assert.StartsWith(idp.SignOnUrl + "?SAMLRequest=", info.SignOnUrl);

                // Unlike the OIDC page, the SAML callback page shows the user's id rather than the
                // display name.
                Assert.Equal("4f1c-oid", SamlCallback(server, PostedResponse(info.SignOnUrl)));

                SEID bea = Anonymous(server.Port, Saml).GetSEID(id.ToString(), string.Empty);
                Assert.Equal("4f1c-oid", bea.Data);
                ISecurityHandler security = As<ISecurityHandler>(server.Port, bea, Saml);
                Assert.Equal("Bea", security.GetNameFromSEID(bea));

                // A fresh certificate means responses from here on are signed by a key other than
                // the one the server has accepted so far.
                idp.Certificate = SamlIdpStandIn.MakeCertificate();
                Guid forged = Guid.NewGuid();
                string response = PostedResponse(Anonymous(server.Port, Saml)
                    .GetSamlSignOnInfo(forged).SignOnUrl);
                // Any exception from the action is enough; its type is not pinned down.
                Assert.NotNull(Record.Exception(() => SamlCallback(server, response)));
                Assert.IsAssignableFrom<CmAuthenticationException>(Record.Exception(
                    () => Anonymous(server.Port, Saml).GetSEID(forged.ToString(), string.Empty)));
            }
        }

        static string SamlSettings(SamlIdpStandIn idp)
        {
            return "<SamlSettings><SignOnUrl>" + idp.SignOnUrl + "</SignOnUrl>" +
                "<IdPMetadata>" + idp.MetadataUrl + "</IdPMetadata><Issuer>plastic-sp</Issuer>" +
                "<GraphApiTenantId>tenant</GraphApiTenantId><GraphApiClientId>graph</GraphApiClientId>" +
                "<GraphApiClientSecret>" + Codice.Utils.CryptoServices.GetCipherPassword("graphsecret") + "</GraphApiClientSecret>" +
                "<GraphApiBaseUrl>" + idp.GraphBaseUrl + "</GraphApiBaseUrl>" +
                "<GraphApiLoginUrl>" + idp.GraphLoginUrl + "</GraphApiLoginUrl></SamlSettings>";
        }

        // The browser at the provider: the SAMLResponse of the form it is told to post.
        static string PostedResponse(string url)
        {
            using (HttpClient browser = new HttpClient())
            {
                string form = browser.GetStringAsync(url).Result;
                // Attribute values are HTML-escaped and must be decoded. If no input matches,
                // Groups[1].Value is an empty string.
                return WebUtility.HtmlDecode(
                    Regex.Match(form, "name=\"SAMLResponse\" value=\"([^\"]*)\"").Groups[1].Value);
            }
        }

        // The web admin's POST /account/saml-callback: the user its page shows.
        static string SamlCallback(SecondServer server, string samlResponse)
        {
            // A bare form post holding just the SAMLResponse field, the only thing this context
            // gives the action to read.
            DefaultHttpContext http = new DefaultHttpContext();
            http.Request.Method = "POST";
            http.Request.ContentType = "application/x-www-form-urlencoded";
            http.Request.Form = new FormCollection(
                new Dictionary<string, StringValues> { { "SAMLResponse", samlResponse } });

            // The action needs a SamlConfigurationBuilder, which takes an IHttpClientFactory here
            // drawn from a minimal service collection.
            object callback = Activator.CreateInstance(
                server.Assembly.GetType("WebAdmin.WebApi.Controllers.AuthorizeSamlSessionCallback"),
                Activator.CreateInstance(server.Assembly.GetType("WebAdmin.WebApi.Controllers.SamlConfigurationBuilder"),
                    new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>()));
            Type type = server.Assembly.GetType("WebAdmin.Controllers.AccountController");
            // The controller's first argument is the OIDC authenticator and its second is this
            // SAML callback. Each test fills only the one it uses, as Callback does the other way
            // round.
            object controller = Activator.CreateInstance(type, null, callback);
            // Without a ControllerContext the action would have no HttpContext and so no form to
            // read.
            type.GetProperty("ControllerContext").SetValue(controller, new ControllerContext { HttpContext = http });
            object result = type.GetMethod("AuthorizeSamlSessionCallback").Invoke(controller, null);
            // A result without a Model property, or with a null model, comes back as a null user,
            // and the caller's assertion then fails.
            object model = result.GetType().GetProperty("Model")?.GetValue(result);
            return (string)model?.GetType().GetProperty("User").GetValue(model);
        }

        internal static string OidcSettings(OidcIssuerStandIn idp)
        {
            return "<OidcSettings><ServerPublicUrl>127.0.0.1</ServerPublicUrl>" +
                "<ProviderName>testidp</ProviderName><ClientId>plastic</ClientId>" +
                "<ClientSecret>s3cret</ClientSecret><AuthorizeUrl>" + idp.AuthorizeUrl + "</AuthorizeUrl>" +
                "<AccessTokenUrl>" + idp.TokenUrl + "</AccessTokenUrl><KeysUrl>" + idp.KeysUrl + "</KeysUrl>" +
                "<Issuer>" + idp.BaseUrl + "</Issuer><UserInfoUrl>" + idp.UserInfoUrl + "</UserInfoUrl>" +
                "<GroupsField>groups</GroupsField><UserDisplayNameClaim>name</UserDisplayNameClaim></OidcSettings>";
        }

        // The second server's copy of server.conf names the shared server's working mode and SSL
        // web port: both are replaced. The signing keys and user names the OIDC mode caches beside
        // the server's assembly are another provider's: they go.
        internal static Action<string> WorkingMode(string mode)
        {
            // The action receives the second server's folder and runs before that server starts.
            return dir =>
            {
                string conf = Path.Combine(dir, "server.conf");
                // Only an exact NameWorkingMode element is replaced. Any other mode in the copied
                // server.conf is left as it is.
                string text = File.ReadAllText(conf).Replace(
                    "<WorkingMode>NameWorkingMode</WorkingMode>", "<WorkingMode>" + mode + "</WorkingMode>");
                // A free port for the second server's web admin, so its web host does not collide
                // with the shared server's. Callback later asserts the redirect lands on this
                // port.
                text = Regex.Replace(text, "<WebAdminToolSslPort>\\d+</WebAdminToolSslPort>",
                    "<WebAdminToolSslPort>" + StartedServer.FreePort() + "</WebAdminToolSslPort>");
                File.WriteAllText(conf, text);
                // File.Delete does nothing when the file does not exist, so a clean folder is
                // fine.
                File.Delete(Path.Combine(AppContext.BaseDirectory, "oidc_signing_keys.json"));
                File.Delete(Path.Combine(AppContext.BaseDirectory, "userdisplaynamecache.dat"));
            };
        }

        // The browser at the provider: where the provider sends it back to.
        static string Browse(string url)
        {
            // Redirects are not followed: the Location header is the answer, and the web admin is
            // called directly instead. A response without Location would throw here.
            using (HttpClient browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            using (HttpResponseMessage response = browser.GetAsync(url).Result)
                return response.Headers.Location.ToString();
        }

        // The web admin's /account/oauth/{providerName}/callback: the user its page shows.
        static string Callback(SecondServer server, string url)
        {
            Uri uri = new Uri(url);
            // ServerConf returns the port boxed, and Assert.Equal compares the two as objects.
            Assert.Equal(ServerConf(server, "GetWebAdminToolSslPort"), uri.Port);
            // A missing state, code or error query value comes back from the NameValueCollection
            // as null and is passed to the action that way.
            System.Collections.Specialized.NameValueCollection query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            Type controller = server.Assembly.GetType("WebAdmin.Controllers.AccountController");
            object oidc = Activator.CreateInstance(
                server.Assembly.GetType("WebAdmin.WebApi.Controllers.AuthenticateOidc"), true);
            object result = controller.GetMethod("AuthorizeSessionCallback").Invoke(
                Activator.CreateInstance(controller, oidc, null),
                new object[] { uri.Segments[3].TrimEnd('/'), query["state"], query["code"], query["error"] });
            object model = result.GetType().GetProperty("Model")?.GetValue(result);
            return (string)model?.GetType().GetProperty("User").GetValue(model);
        }

        static object ServerConf(SecondServer server, string getter)
        {
            // Reflection reaches the second server's ServerConf, not the test's: Get() returns the
            // instance, then the named getter is called on it.
            Type type = server.Assembly.GetType("Codice.CM.Server.ServerConf");
            return type.GetMethod(getter).Invoke(type.GetMethod("Get").Invoke(null, null), null);
        }

        internal static ISecurityHandler Anonymous(int port, SEIDWorkingMode mode)
        {
            return As<ISecurityHandler>(port, new SEID(string.Empty, false), mode);
        }

        // A connection sends its credentials again only when their user or mode changes: each
        // user's calls go under a name of their own, and a renewed token under another spelling
        // of it (connection pools are kept per spelling).
        internal static T As<T>(int port, SEID user, SEIDWorkingMode mode, string host = "localhost") where T : class
        {
            // The credentials go on CmCallContext.Current before the proxy is fetched, which is
            // why tests call As again to switch users.
            CmCallContext.Current.SetCredentials(new Credentials(user, mode));
            // For example, port 8087 with a signed-in user and no host argument gives
            // localhost:8087.
            return ServiceLocator.GetRemoteService<T>(PlasticServer.ParseForTesting(
                (string.IsNullOrEmpty(user.Data) ? "127.0.0.1" : host) + ":" + port));
        }

        /// <summary>
        /// Used only by the LDAP fallback test to reach the directory.
        /// </summary>
        readonly SlapdFixture mSlapd;
    }
}
